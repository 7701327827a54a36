using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObaFramework.Tests
{
    /// <summary>
    /// Writes the agentconfiguration.xml that the agent reads from the base directory, and keeps
    /// the registry values that the tests read under a key of its own, deleted after each test.
    /// </summary>
    public abstract class AgentTestBase : IDisposable
    {
        protected const string TestKey = @"Software\ObaFrameworkTests";

        protected AgentTestBase()
        {
            RecordingOba.Clear();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TestKey))
            {
                key.SetValue("One", 1, RegistryValueKind.DWord);
                key.SetValue("Zero", 0, RegistryValueKind.DWord);
                key.SetValue("Text", "HelloWorld");
                key.SetValue("Digits", "1");
            }
        }

        public virtual void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(TestKey, false);
        }

        protected static string Entry(string typeName, string obaType, string conditions = "")
        {
            return "<Oba Assemblyname=\"ObaFramework.Tests\" Typename=\"ObaFramework.Tests." + typeName + "\" ObaType=\"" + obaType + "\">" + conditions + "</Oba>";
        }

        protected static void WriteConfiguration(params string[] entries)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agentconfiguration.xml"), "<ServiceAgentConfiguration>" + string.Concat(entries) + "</ServiceAgentConfiguration>");
        }
    }
}
