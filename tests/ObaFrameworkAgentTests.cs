/*
 * Drives ObaFrameworkAgent end to end against the configuration file and registry values written
 * by the base class. Each test checks the records left by the test OBAs, in call order, and
 * whether NotifyComplete is signalled within the timeout. A record reads TypeName:EntryMethod, so
 * each expectation names both the OBA that ran and the agent entry point that reached it. The
 * scheduled and network tests touch process-wide state: the error stream, a registry key named in
 * the log and the static network flags.
 */
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Win32;
using obaframework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ObaFramework.Tests
{
    public class ObaFrameworkAgentTests : AgentTestBase
    {
        /// <summary>
        /// Twenty seconds, far above the one-second due times used below, so a slow machine does
        /// not fail these waits.
        /// </summary>
        private const int Timeout = 20000;

        [Fact]
        public void BootRunsRunOnceObasInOrderBeforeAlwaysOnAndCompletesAfterTheLastCallback()
        {
            WriteConfiguration(Entry("FirstOba", "RunOnce"), Entry("SecondOba", "RunOnce"), Entry("NamedOba", "AlwaysOn"));
            ObaFrameworkAgent agent = new ObaFrameworkAgent();

            agent.Boot();

            Assert.True(agent.WaitForNotifyComplete(Timeout));
            Assert.Equal(new[] { "FirstOba:ObaFwkOnBoot", "SecondOba:ObaFwkOnBoot", "NamedOba:ObaFwkOnBoot" }, RecordingOba.Records());
        }

        [Fact]
        public void BootWithNothingToRunCompletesAtOnce()
        {
            WriteConfiguration();
            ObaFrameworkAgent agent = new ObaFrameworkAgent();

            agent.Boot();

            // A timeout of 0 checks whether the event is already set, so with nothing to run
            // completion must be signalled before Boot returns.
            Assert.True(agent.WaitForNotifyComplete(0));
        }

        [Fact]
        public void RestartAfterCrashEntersThroughItsMethodAndSkipsNotRunAfterCrash()
        {
            // Only the last entry lacks NotRunAfterCrash, and the skipped entries cover RunOnce,
            // AlwaysOn and a Scheduled one due at once, so any of them leaking into the records
            // would show.
            WriteConfiguration(Entry("SecondOba", "RunOnce", "<NotRunAfterCrash />"), Entry("NamedOba", "AlwaysOn", "<NotRunAfterCrash />"), Entry("SecondOba", "Scheduled", "<NotRunAfterCrash /><Schedule Due=\"0\" Period=\"0\" />"), Entry("FirstOba", "RunOnce"));
            ObaFrameworkAgent agent = new ObaFrameworkAgent();

            agent.RestartAfterUnexpectedTermination();

            Assert.True(agent.WaitForNotifyComplete(Timeout));
            Assert.Equal(new[] { "FirstOba:ObaFwkOnRestartAfterUnexpectedTermination" }, RecordingOba.Records());
        }

        [Fact]
        public void RestartAfterUpdateEntersThroughItsMethod()
        {
            WriteConfiguration(Entry("FirstOba", "RunOnce"));
            ObaFrameworkAgent agent = new ObaFrameworkAgent();

            agent.RestartAfterUpdate();

            Assert.True(agent.WaitForNotifyComplete(Timeout));
            Assert.Equal(new[] { "FirstOba:ObaFwkOnRestartAfterUpdate" }, RecordingOba.Records());
        }

        [Fact]
        public void RestartCompletesWhenObasCannotBeCreatedOrTheirEntryMethodThrows()
        {
            // FirstOba is the only entry that can run and call back; the uncreatable and throwing
            // entries, of every type but NetTriggered, must not hold back completion.
            WriteConfiguration(Entry("FirstOba", "RunOnce"), Entry("UncreatableOba", "RunOnce"), Entry("ThrowingOba", "AlwaysOn"), Entry("UncreatableOba", "Scheduled", "<Schedule Due=\"0\" Period=\"0\" />"), Entry("ThrowingOba", "Scheduled", "<Schedule Due=\"0\" Period=\"0\" />"));
            ObaFrameworkAgent agent = new ObaFrameworkAgent();

            agent.RestartAfterUpdate();

            Assert.True(agent.WaitForNotifyComplete(Timeout));
            Assert.Equal(new[] { "FirstOba:ObaFwkOnRestartAfterUpdate" }, RecordingOba.Records());
        }

        [Fact]
        public void ScheduledObaRunsAfterItsDelayOnlyWhenItsConditionHoldsAndAgainWhenItsKeyChanges()
        {
            // The agent logs to standard error, so that stream is captured to learn which key the
            // scheduled entry watches; finally restores it even if an assertion fails.
            StringWriter log = new StringWriter();
            TextWriter error = Console.Error;
            Console.SetError(log);
            try
            {
                // Zero holds 0, so ScheduleIfRegValueIsTrue fails and the 2.5-second sleep, past
                // the one-second Due, must find no record.
                WriteConfiguration(Entry("FirstOba", "Scheduled", "<Schedule Due=\"1\" Period=\"0\" /><ScheduleIfRegValueIsTrue RegistryKey=\"" + TestKey + "\" RegistryValue=\"Zero\" />"));
                new ObaFrameworkAgent().RestartAfterUpdate();
                Thread.Sleep(2500);
                Assert.Empty(RecordingOba.Records());
            }
            finally
            {
                Console.SetError(error);
            }
            // The captured group is the key path from the "registry trigger:" log line; it is
            // opened under HKEY_LOCAL_MACHINE like the agent's other keys.
            string observedKey = Regex.Match(log.ToString(), @"registry trigger: (.+) rc:").Groups[1].Value;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(observedKey))
            {
                // The key must exist before the next agent starts, because StartRegistryObserver
                // watches nothing when its key does not open.
                key.SetValue("Trigger", 1);
            }
            try
            {
                WriteConfiguration(Entry("FirstOba", "Scheduled", "<Schedule Due=\"1\" Period=\"0\" />"));
                ObaFrameworkAgent agent = new ObaFrameworkAgent();

                agent.RestartAfterUpdate();

                // The one-second Due means nothing has run right after the call; completion is
                // expected only after the scheduled run, leaving exactly one record.
                Assert.Empty(RecordingOba.Records());
                Assert.True(agent.WaitForNotifyComplete(Timeout));
                Assert.Single(RecordingOba.Records());
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(observedKey))
                {
                    // The observer compares a snapshot of the key's values about once a second, so
                    // changing Trigger from 1 to 2 should cause a second run.
                    key.SetValue("Trigger", 2);
                }
                Assert.Equal(2, RecordingOba.WaitForRecords(2, Timeout).Count);
            }
            finally
            {
                // Deleting the key is a change too: wait for that run, so that it calls back
                // before the next test counts its own OBAs.
                Registry.LocalMachine.DeleteSubKeyTree(observedKey, false);
                RecordingOba.WaitForRecords(3, Timeout);
            }
        }

        [Fact]
        public void NetworkTriggeredObaRunsWhileConnectedAndAgainOnlyAfterALossOfAllNetworks()
        {
            NetworkInterfaceInfo wifi = new NetworkInterfaceInfo { InterfaceName = "wlan0", InterfaceType = System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 };
            DeviceNetworkInformation.IsNetworkAvailable = true;
            DeviceNetworkInformation.IsWiFiEnabled = true;
            WriteConfiguration(Entry("FirstOba", "NetTriggered"));
            ObaFrameworkAgent agent = new ObaFrameworkAgent();

            agent.RestartAfterUpdate();
            Assert.True(agent.WaitForNotifyComplete(Timeout));
            Assert.Single(RecordingOba.Records());

            // A connect event while the network is already available is not expected to start
            // another run.
            DeviceNetworkInformation.RaiseNetworkAvailabilityChanged(NetworkNotificationType.InterfaceConnected, wifi);
            Assert.Single(RecordingOba.Records());

            // The count is checked with no wait, so the rerun is expected inside the event call,
            // once a disconnect seen while unavailable is followed by a reconnect.
            DeviceNetworkInformation.IsNetworkAvailable = false;
            DeviceNetworkInformation.RaiseNetworkAvailabilityChanged(NetworkNotificationType.InterfaceDisconnected, wifi);
            DeviceNetworkInformation.IsNetworkAvailable = true;
            DeviceNetworkInformation.RaiseNetworkAvailabilityChanged(NetworkNotificationType.InterfaceConnected, wifi);
            Assert.Equal(2, RecordingOba.Records().Count);
        }

        [Fact]
        public void ObaVersionsGiveTheObasOwnNameAndVersionElseClassAndAssemblyVersion()
        {
            WriteConfiguration(Entry("NamedOba", "RunOnce"), Entry("FirstOba", "AlwaysOn"));
            // An OBA without its own Name and Version is expected to report its full type name and
            // its assembly's version.
            string assemblyVersion = typeof(FirstOba).Assembly.GetName().Version.ToString();

            List<KeyValuePair<string, string>> versions = new ObaFrameworkAgent().ObaVersions();

            Assert.Equal(new[] { new KeyValuePair<string, string>("Named OBA", "2.5"), new KeyValuePair<string, string>("ObaFramework.Tests.FirstOba", assemblyVersion) }, versions);
            // Asking for versions must not call any entry point.
            Assert.Empty(RecordingOba.Records());
        }

        [Fact]
        public void ValidateTestRejectsAMissingTypeAndTheReaderCountsEntries()
        {
            WriteConfiguration(Entry("MissingOba", "RunOnce"));
            // ValidateTest(0) is false because the MissingOba type cannot be found, while Test(4)
            // is still expected to succeed, since the file holds one readable entry.
            Assert.False(new ObaFrameworkAgent().ValidateTest(0));
            Assert.True(new ObaFrameworkAgent().Test(4));
            Assert.Empty(RecordingOba.Records());
        }
    }
}
