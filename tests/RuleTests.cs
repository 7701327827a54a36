/*
 * Checks each run condition by writing a one-entry RunOnce configuration for FirstOba and asking
 * ValidateTest(0) whether that entry is collected. The registry values come from the base class:
 * One (1) and Zero (0) as DWORDs, Text as "HelloWorld" and Digits as the string "1". Missing is a
 * subkey that is never created, so it stands for an absent key. The last two tests call the
 * ObaFrameworkConfiguration helpers directly for the edge cases that the rules depend on.
 */
using obaframework;
using ObaFrameworkPRT;
using Xunit;

namespace ObaFramework.Tests
{
    /// <summary>
    /// ValidToRun, through a one-entry configuration and ValidateTest; then the registry cases
    /// that it rests on.
    /// </summary>
    public class RuleTests : AgentTestBase
    {
        private const string Missing = TestKey + @"\Missing";

        /// <summary>
        /// A limit of 1 MB should be met on any machine, while 4000000000 MB still fits a uint but
        /// exceeds any real memory. RunIfProcessMemoryOr with that limit fails alone but is
        /// expected to pass beside an existing key. The string cases use "HelloWorld": only exact
        /// "HelloWorld" matches, "Hello" is its head and "World" its tail.
        /// </summary>
        [Theory]
        [InlineData("<NotRunIfRegKeyExists RegistryKey=\"" + TestKey + "\" />", false)]
        [InlineData("<NotRunIfRegKeyExists RegistryKey=\"" + Missing + "\" />", true)]
        [InlineData("<NotRunIfRegValueExists RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" />", false)]
        [InlineData("<NotRunIfRegValueExists RegistryKey=\"" + TestKey + "\" RegistryValue=\"Missing\" />", true)]
        [InlineData("<NotRunIfRegValueIsTrue RegistryKey=\"" + TestKey + "\" RegistryValue=\"One\" />", false)]
        [InlineData("<NotRunIfRegValueIsTrue RegistryKey=\"" + TestKey + "\" RegistryValue=\"Zero\" />", true)]
        [InlineData("<NotRunIfRegValueIsFalse RegistryKey=\"" + TestKey + "\" RegistryValue=\"Zero\" />", false)]
        [InlineData("<NotRunIfRegValueIsFalse RegistryKey=\"" + TestKey + "\" RegistryValue=\"One\" />", true)]
        [InlineData("<RunIfDeviceMemory MemoryLimitInMegabytes=\"1\" />", true)]
        [InlineData("<RunIfDeviceMemory MemoryLimitInMegabytes=\"4000000000\" />", false)]
        [InlineData("<RunIfProcessMemory MemoryLimitInMegabytes=\"1\" />", true)]
        [InlineData("<RunIfProcessMemory MemoryLimitInMegabytes=\"4000000000\" />", false)]
        [InlineData("<RunIfProcessMemoryOr MemoryLimitInMegabytes=\"1\" />", true)]
        [InlineData("<RunIfProcessMemoryOr MemoryLimitInMegabytes=\"4000000000\" />", false)]
        [InlineData("<RunIfProcessMemoryOr MemoryLimitInMegabytes=\"4000000000\" /><RunIfRegKeyExists RegistryKey=\"" + TestKey + "\" />", true)]
        [InlineData("<RunIfRegKeyExists RegistryKey=\"" + Missing + "\" />", false)]
        [InlineData("<RunIfRegValueExists RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" />", true)]
        [InlineData("<RunIfRegValueExists RegistryKey=\"" + TestKey + "\" RegistryValue=\"Missing\" />", false)]
        [InlineData("<RunIfRegValueIsTrue RegistryKey=\"" + TestKey + "\" RegistryValue=\"One\" />", true)]
        [InlineData("<RunIfRegValueIsTrue RegistryKey=\"" + TestKey + "\" RegistryValue=\"Zero\" />", false)]
        [InlineData("<RunIfRegValueIsFalse RegistryKey=\"" + TestKey + "\" RegistryValue=\"Zero\" />", true)]
        [InlineData("<RunIfRegValueIsFalse RegistryKey=\"" + TestKey + "\" RegistryValue=\"One\" />", false)]
        [InlineData("<RunIfRegStringMatch RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" ComparisonString=\"HelloWorld\" />", true)]
        [InlineData("<RunIfRegStringMatch RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" ComparisonString=\"Hello\" />", false)]
        [InlineData("<RunIfRegStringNoMatch RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" ComparisonString=\"Hello\" />", true)]
        [InlineData("<RunIfRegStringNoMatch RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" ComparisonString=\"HelloWorld\" />", false)]
        [InlineData("<RunIfRegStringMatchHead RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" ComparisonString=\"Hello\" />", true)]
        [InlineData("<RunIfRegStringMatchHead RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" ComparisonString=\"World\" />", false)]
        [InlineData("<RunIfRegStringMatchTail RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" ComparisonString=\"World\" />", true)]
        [InlineData("<RunIfRegStringMatchTail RegistryKey=\"" + TestKey + "\" RegistryValue=\"Text\" ComparisonString=\"Hello\" />", false)]
        public void RulesDecideWhetherARunOnceEntryIsCollected(string conditions, bool collected)
        {
            WriteConfiguration(Entry("FirstOba", "RunOnce", conditions));

            Assert.Equal(collected, new ObaFrameworkAgent().ValidateTest(0));
        }

        /// <summary>
        /// Each case fails in its own way: Scheduled has no Schedule element, "Sometimes" is no
        /// ObaTypeEnum name, RunIfRegKeyExist lacks its final s and so names no property, and
        /// "&lt;Schedule" leaves the XML malformed.
        /// </summary>
        [Theory]
        [InlineData("Scheduled", "")]
        [InlineData("Sometimes", "")]
        [InlineData("RunOnce", "<RunIfRegKeyExist RegistryKey=\"" + TestKey + "\" />")]
        [InlineData("RunOnce", "<Schedule")]
        public void EntriesThatCannotBeReadOrScheduledAreNotCollected(string obaType, string conditions)
        {
            WriteConfiguration(Entry("FirstOba", obaType, conditions));

            Assert.False(new ObaFrameworkAgent().ValidateTest(0));
        }

        [Fact]
        public void MissingOrNonNumericValuesAreNeitherTrueNorFalse()
        {
            // A missing value and the non-numeric "HelloWorld" both give null from ReadNumber, so
            // they are neither true nor false, while the string "1" parses to 1 and counts as
            // true.
            Assert.False(ObaFrameworkConfiguration.ValueIsTrue(TestKey, "Missing"));
            Assert.False(ObaFrameworkConfiguration.ValueIsFalse(TestKey, "Missing"));
            Assert.False(ObaFrameworkConfiguration.ValueIsTrue(TestKey, "Text"));
            Assert.False(ObaFrameworkConfiguration.ValueIsFalse(TestKey, "Text"));
            Assert.True(ObaFrameworkConfiguration.ValueIsTrue(TestKey, "Digits"));
            // A missing value gives null text, which ValueStringNoMatch treats as no answer rather
            // than as a mismatch.
            Assert.False(ObaFrameworkConfiguration.ValueStringNoMatch(TestKey, "Missing", "Hello"));
        }

        [Fact]
        public void AMissingKeyIsAMissingValue()
        {
            // When the key does not open, ReadValue returns null, so the value counts as absent
            // instead of throwing.
            Assert.True(ObaFrameworkConfiguration.ValueDoesNotExist(Missing, "Text"));
            Assert.False(ObaFrameworkConfiguration.ValueExists(Missing, "Text"));
        }
    }
}
