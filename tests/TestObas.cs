using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ObaFramework.Tests
{
    /// <summary>
    /// OBAs that the test configurations name: each entry point records "Class:Entry" and then
    /// calls back, as a phone component does.
    /// </summary>
    public class RecordingOba
    {
        /// <summary>
        /// Static, so entries from all instances and subclasses land in one list; every access
        /// locks on it.
        /// </summary>
        private static readonly List<string> records = new List<string>();

        public event EventHandler ObaCallBackEvent;

        public void ObaFwkOnBoot()
        {
            this.Record("ObaFwkOnBoot");
        }

        public void ObaFwkOnRestartAfterUnexpectedTermination()
        {
            this.Record("ObaFwkOnRestartAfterUnexpectedTermination");
        }

        public void ObaFwkOnRestartAfterUpdate()
        {
            this.Record("ObaFwkOnRestartAfterUpdate");
        }

        public static List<string> Records()
        {
            lock (records)
            {
                // A copy lets callers enumerate without holding the lock while other threads add.
                return new List<string>(records);
            }
        }

        public static void Clear()
        {
            lock (records)
            {
                records.Clear();
            }
        }

        /// <summary>
        /// Waits up to timeoutMilliseconds for at least count records and returns them.
        /// </summary>
        public static List<string> WaitForRecords(int count, int timeoutMilliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Returns on timeout even with fewer than count entries, so callers must check the
            // count; with a 1000 ms timeout that is about 20 checks.
            while (Records().Count < count && watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                Thread.Sleep(50);
            }
            return Records();
        }

        private void Record(string entry)
        {
            lock (records)
            {
                // GetType gives the runtime subclass, so FirstOba records "FirstOba:ObaFwkOnBoot".
                records.Add(this.GetType().Name + ":" + entry);
            }
            // Raised after the lock is released, so a slow handler does not block other recorders.
            this.ObaCallBackEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public class FirstOba : RecordingOba
    {
    }

    public class SecondOba : RecordingOba
    {
    }

    public class UncreatableOba : RecordingOba
    {
        public UncreatableOba()
        {
            throw new InvalidOperationException("not created");
        }
    }

    public class ThrowingOba
    {
        public void ObaFwkOnRestartAfterUpdate()
        {
            // Throws before any callback; this class has no ObaCallBackEvent.
            throw new InvalidOperationException("failed before calling back");
        }
    }

    public class NamedOba : RecordingOba
    {
        public string Name()
        {
            return "Named OBA";
        }

        public string Version()
        {
            return "2.5";
        }
    }
}
