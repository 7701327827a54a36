/*
 * Settings and run state for one scheduled entry: the assembly and type to load, a start delay and
 * a repeat interval, two flags, and up to four registry conditions. ScheduledObaWorker fills
 * theWorker when it is constructed and fills theTimer and registryobserver in StartProcessing, and
 * it reads the condition properties on every run.
 */
using ObaFrameworkPRT;
using System;
using System.Threading;

namespace obaframework
{
    public class ScheduledOba
    {
        public String AssemblyName
        {
            get;
            set;
        }
        public String ClassTypeName
        {
            get;
            set;
        }
        /// <summary>
        /// In seconds; StartProcessing multiplies positive values by 1000 for the Timer, while 0
        /// and -1 pass through unchanged.
        /// </summary>
        public int Due
        {
            get;
            set;
        }
        public int Period
        {
            get;
            set;
        }

        public Boolean IsValid
        {
            get;
            set;
        }

        public Boolean NoRestartAfterCrash
        {
            get;
            set;
        }
        public ScheduledObaWorker theWorker { get; set; }
        public Timer theTimer { get; set; }
        public ObaFrameworkConfiguration registryobserver;

        public RegistryKeyDoesNotExist scheduleIfRegKeyDoesNotExist
        {
            get;
            set;

        }

        public RegistryValueIsTrue scheduleIfRegistryValueIsTrue
        {
            get;
            set;

        }

        public RegistryValueIsFalse scheduleIfRegistryValueIsFalse
        {
            get;
            set;

        }

        public RegistryValueDoesNotExist scheduleIfRegValueDoesNotExist
        {
            get;
            set;

        }
    }
}
