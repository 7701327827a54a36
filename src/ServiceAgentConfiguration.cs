/*
 * Builds ObaData objects from an XML stream by reflection. Three attributes of each Oba element
 * fill the fixed members. Each direct child element is matched to an ObaData property, created
 * through its parameterless constructor and filled from its attributes, each converted to the type
 * of the property it names. Changed is raised as soon as an entry is read, so a throw later in the
 * file leaves the earlier entries already delivered to subscribers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace obaframework
{
    /// <summary>
    /// Reads agentconfiguration.xml and hands each Oba entry on through Changed, in file order.
    /// Each child of an Oba element is named after the ObaData member that it sets, and its
    /// attributes after that condition's members.
    /// </summary>
    public class ServiceAgentConfiguration
    {
        public delegate void ChangedEventHandler(object sender, ObaDataEventArgs e);

        public event ChangedEventHandler Changed;

        /// <summary>
        /// Returns the number of entries read. Malformed XML, an unknown ObaType and an unknown
        /// element or attribute throw.
        /// </summary>
        public int LoadConfiguration(Stream stream)
        {
            int count = 0;
            // The reader closes the stream, also when the file cannot be read.
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { CloseInput = true }))
            {
                // ReadToFollowing finds Oba elements at any depth and never checks the root's
                // name; disposing the subtree reader leaves the outer reader at the end of that
                // Oba, so an Oba nested inside another is never reached.
                while (reader.ReadToFollowing("Oba"))
                {
                    ObaData item = new ObaData();
                    // GetAttribute gives null for an absent attribute, so a missing Assemblyname
                    // or Typename is stored as null without error.
                    item.Assemblyname = reader.GetAttribute("Assemblyname");
                    item.Typename = reader.GetAttribute("Typename");
                    // Enum.Parse is case-sensitive and throws for a missing or unknown ObaType; a
                    // numeric string parses too, so "1" gives AlwaysOn.
                    item.ObaType = (ObaData.ObaTypeEnum)Enum.Parse(typeof(ObaData.ObaTypeEnum), reader.GetAttribute("ObaType"));
                    using (XmlReader conditions = reader.ReadSubtree())
                    {
                        // The first Read puts the subtree reader on the Oba element itself at
                        // depth 0, so the loop below sees only its contents.
                        conditions.Read();
                        while (conditions.Read())
                        {
                            // Only direct children become conditions, and elements nested inside a
                            // condition are skipped; a repeated child element replaces the earlier
                            // one, because ReadCondition sets the same property again.
                            if (conditions.NodeType == XmlNodeType.Element && conditions.Depth == 1)
                            {
                                this.ReadCondition(item, conditions);
                            }
                        }
                    }
                    // Entries are counted even when nobody subscribes to Changed.
                    count++;
                    if (this.Changed != null)
                    {
                        this.Changed(this, new ObaDataEventArgs { item = item });
                    }
                }
            }
            return count;
        }

        private void ReadCondition(ObaData item, XmlReader reader)
        {
            // GetProperty matches the element name case-sensitively against the public properties,
            // so a misspelled name such as RunIfRegKeyExist throws XmlException here.
            PropertyInfo member = GetMember(typeof(ObaData), reader.Name);
            // NotRunAfterCrash is typed Object, so it receives a plain new object; any attribute
            // on that element throws, because Object has no properties to match.
            object condition = Activator.CreateInstance(member.PropertyType);
            while (reader.MoveToNextAttribute())
            {
                PropertyInfo attribute = GetMember(member.PropertyType, reader.Name);
                // Convert.ChangeType turns the attribute text into the property's type:
                // "4000000000" fits the uint MemoryLimitInMegabytes, "-1" throws
                // OverflowException, non-digits throw FormatException, and string properties take
                // the text unchanged.
                attribute.SetValue(condition, Convert.ChangeType(reader.Value, attribute.PropertyType, CultureInfo.InvariantCulture));
            }
            member.SetValue(item, condition);
        }

        private static PropertyInfo GetMember(Type type, string name)
        {
            PropertyInfo member = type.GetProperty(name);
            if (member == null)
            {
                throw new XmlException("Unknown configuration item " + type.Name + "." + name);
            }
            return member;
        }
    }

    public class ObaDataEventArgs : EventArgs
    {
        /// <summary>
        /// Set by LoadConfiguration to the entry that has just been read.
        /// </summary>
        public ObaData item;
    }

    /// <summary>
    /// One Oba entry of the configuration. A condition that the file does not give stays null.
    /// </summary>
    public class ObaData
    {
        public enum ObaTypeEnum
        {
            RunOnce,
            AlwaysOn,
            Scheduled,
            NetTriggered,
        }

        public String Assemblyname { get; set; }
        public String Typename { get; set; }
        public ObaTypeEnum ObaType { get; set; }

        /// <summary>
        /// Set whatever the element holds; only its presence counts.
        /// </summary>
        public Object NotRunAfterCrash { get; set; }

        public RegistryKeyCondition NotRunIfRegKeyExists { get; set; }
        public RegistryValueCondition NotRunIfRegValueExists { get; set; }
        public RegistryValueIsTrue NotRunIfRegValueIsTrue { get; set; }
        public RegistryValueIsFalse NotRunIfRegValueIsFalse { get; set; }

        public MemoryLimit RunIfDeviceMemory { get; set; }
        public MemoryLimit RunIfProcessMemory { get; set; }
        public MemoryLimit RunIfProcessMemoryOr { get; set; }

        public RegistryKeyCondition RunIfRegKeyExists { get; set; }
        public RegistryValueCondition RunIfRegValueExists { get; set; }
        public RegistryValueIsTrue RunIfRegValueIsTrue { get; set; }
        public RegistryValueIsFalse RunIfRegValueIsFalse { get; set; }
        public RegistryStringComparison RunIfRegStringMatch { get; set; }
        public RegistryStringComparison RunIfRegStringNoMatch { get; set; }
        public RegistryStringComparison RunIfRegStringMatchHead { get; set; }
        public RegistryStringComparison RunIfRegStringMatchTail { get; set; }

        public RegistryValueIsTrue ScheduleIfRegValueIsTrue { get; set; }
        public RegistryValueIsFalse ScheduleIfRegValueIsFalse { get; set; }
        public RegistryKeyDoesNotExist ScheduleIfRegKeyDoesNotExist { get; set; }
        public RegistryValueDoesNotExist ScheduleIfRegValueDoesNotExist { get; set; }

        public Schedule Schedule { get; set; }
    }

    /// <summary>
    /// GetProperty also finds inherited public properties, so every derived condition accepts
    /// RegistryKey as an attribute, and the value conditions also accept RegistryValue.
    /// </summary>
    public class RegistryKeyCondition
    {
        public String RegistryKey { get; set; }
    }

    /// <summary>
    /// Adds no members; only the distinct type separates it from RegistryKeyCondition.
    /// </summary>
    public class RegistryKeyDoesNotExist : RegistryKeyCondition
    {
    }

    public class RegistryValueCondition : RegistryKeyCondition
    {
        public String RegistryValue { get; set; }
    }

    public class RegistryValueIsTrue : RegistryValueCondition
    {
    }

    public class RegistryValueIsFalse : RegistryValueCondition
    {
    }

    public class RegistryValueDoesNotExist : RegistryValueCondition
    {
    }

    public class RegistryStringComparison : RegistryValueCondition
    {
        public String ComparisonString { get; set; }
    }

    public class MemoryLimit
    {
        /// <summary>
        /// Unsigned, so a negative limit in the file fails to convert and stops the load.
        /// </summary>
        public uint MemoryLimitInMegabytes { get; set; }
    }

    /// <summary>
    /// Seconds before the first run and between runs.
    /// </summary>
    public class Schedule
    {
        /// <summary>
        /// Both are int, so text that is not a whole number throws while the configuration is
        /// loaded.
        /// </summary>
        public int Due { get; set; }
        public int Period { get; set; }
    }
}
