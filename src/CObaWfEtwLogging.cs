/*
 * Formats each message as a local timestamp to the millisecond, a level of INFO or ERROR and the
 * text. The invariant culture keeps the date digits independent of the machine's locale. One
 * static instance serves every caller.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace ObaFrameworkPRT
{
    /// <summary>
    /// Writes the agent's log lines to standard error, which leaves standard output to the host.
    /// </summary>
    public class CObaWfEtwLogging
    {
        private static readonly CObaWfEtwLogging instance = new CObaWfEtwLogging();

        public static CObaWfEtwLogging Instance()
        {
            return instance;
        }

        public void ObaInfo(string message)
        {
            this.Write("INFO", message);
        }

        public void ObaError(string message)
        {
            this.Write("ERROR", message);
        }

        public void MemStats()
        {
            // GetTotalMemory(false) does not force a collection first, so the heap figure can
            // include garbage that has not yet been collected; both figures are in bytes.
            this.ObaInfo("MemStats: managed heap " + GC.GetTotalMemory(false) + " working set " + Process.GetCurrentProcess().WorkingSet64);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message);
        }
    }
}
