/*
 * Runs the OBAs configured for this service agent. At boot, after a crash restart or after an
 * update restart, it reads agentconfiguration.xml through ServiceAgentConfiguration, whose Changed
 * event passes each entry to a handler. The handler filters the entry with ValidToRun and files it
 * into the run-once, always-on, scheduled or network-triggered list. DoTheWork then starts the
 * run-once OBAs on one BackgroundWorker, hands scheduled and network-triggered entries to
 * ScheduledObaWorker, and starts each always-on OBA on its own worker once a shared AutoResetEvent
 * frees up. Each OBA is loaded by reflection, its ObaCallBackEvent is bound to ObaCallBackHandler,
 * and its entry method is chosen from RunMode. Two static counters, guarded by a named mutex,
 * decide when NotifyComplete is called.
 */
namespace obaframework
{
    using Microsoft.Phone.DeviceManufacturers;
    using System;
    using System.Reflection;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Windows;
    using ObaFrameworkPRT;
    using System.Windows.Resources;

    using System.Threading;
    using Microsoft.Phone.Info;
    using Windows.Phone.System.Memory;
    using Microsoft.Phone.Net.NetworkInformation;

    /// <summary>
    /// ServiceAgent subclass whose three lifecycle overrides each call DoTheWork with their own
    /// InvocationType. The same instance is bound as the target of every OBA's ObaCallBackEvent, so
    /// completion is signalled on the agent that started the OBAs.
    /// </summary>
    public class ObaFrameworkAgent : ServiceAgent
    {

        /// <summary>
        /// Number of invoked OBAs, or entries stood in for by ObaWillNotCallBack, that have not yet
        /// called back. It is raised before each invoke and lowered in ObaCallBackHandler, and it
        /// changes only while obacountMutex is held. It is static, so every instance shares it.
        /// </summary>
        private static int obaCount = 0;
        /// <summary>
        /// Entries of the current run that are still to be accounted for. DoTheWork sets it to the
        /// sum of the four list sizes, and each ObaCallBackHandler call lowers it by one. It is
        /// static, so a later DoTheWork on any instance overwrites it.
        /// </summary>
        private static int totalobainit = 0;

        /// <summary>
        /// Named mutex, created unowned, so any Mutex opened with the name OBA_COUNT shares the
        /// same lock. A mutex is thread-affine: ReleaseMutex must run on the thread that called
        /// WaitOne, which is why each WaitOne/ReleaseMutex pair stays within one method here.
        /// </summary>
        static Mutex obacountMutex = new Mutex(false, "OBA_COUNT");
        /// <summary>
        /// Created signalled, so the first WaitOne passes at once. Each WaitOne consumes the
        /// signal, and the next waiter blocks until ReleaseObaResource sets it again. This keeps
        /// the run-once loop and the always-on startup loop from overlapping.
        /// </summary>
        private static AutoResetEvent cdeSingleOba = new AutoResetEvent(true);


        /// <summary>
        /// Raises obaCount by one under the mutex and always returns true. Whoever calls it must
        /// see to a matching ObaCallBackHandler call, otherwise obaCount never gets back to zero
        /// and the run never completes.
        /// </summary>
        public bool waitForObaCountResource()
        {
            // WaitOne has no timeout, so this blocks for as long as another thread holds the
            // mutex.
            obacountMutex.WaitOne();
            obaCount++;
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba: count value is  " + obaCount);
            }

            obacountMutex.ReleaseMutex();
            return true;
        }

        /// <summary>
        /// Takes the single-OBA gate: it blocks until cdeSingleOba is signalled, then returns true.
        /// The signal is consumed, so the caller holds the gate until someone calls
        /// ReleaseObaResource.
        /// </summary>
        public bool WaitForObaResource()
        {
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("WaitForObaResource");
            }
            // No timeout: if the holder never releases, the calling thread waits forever.
            cdeSingleOba.WaitOne();

            return true;
        }

        /// <summary>
        /// Lets exactly one waiter through. AutoResetEvent does not count sets, so setting it while
        /// it is already signalled still admits only one later WaitOne.
        /// </summary>
        public void ReleaseObaResource()
        {
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("ReleaseObaResource");
            }
            cdeSingleOba.Set();
        }

        /// <summary>
        /// DoTheWork sets this before any OBA starts. GetMethodInfo picks the entry method from it,
        /// and the processing loops read it to skip NoRestartAfterCrash entries after a crash.
        /// </summary>
        public InvocationType RunMode { get; set; }

        /// <summary>
        /// Besides logging, the constructor subscribes the static ObaUnhandledExceptionHandler to
        /// the AppDomain's UnhandledException event. Each construction adds one more subscription
        /// of the same method.
        /// </summary>
        public ObaFrameworkAgent()
        {
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent starting");
            }

            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(ObaUnhandledExceptionHandler);
        }

        /// <summary>
        /// Only logs the exception text and memory statistics. An AppDomain UnhandledException
        /// handler cannot mark the exception as handled, so this is diagnostics and not recovery.
        /// </summary>
        private static void ObaUnhandledExceptionHandler(object sender,
                                                          UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            // When ExceptionObject is null, only a generic line is logged, followed by the memory
            // statistics.
            if (e != null)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFw: Unhandled exception:" + e.ToString());
                    CObaWfEtwLogging.Instance().MemStats();
                }
            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFw: Unhandled exception");
                    CObaWfEtwLogging.Instance().MemStats();
                }
            }
        }

        /// <summary>
        /// Dry run of the read-and-check path. It builds fresh lists, collects entries through
        /// ReadConfigurationValues and cdin_Changed, and returns true only when at least one entry
        /// was collected and every collected entry passed ValidateObas. No OBA is instantiated or
        /// invoked, and RunMode is not changed.
        /// </summary>
        public bool ValidateTest(int testmethod)
        {
            bool rc = false;
            // The lists must exist before ReadConfigurationValues runs: its handler appends to
            // them and its Count checks read them.
            this.listRunOnce = new List<PlainOba>();
            this.listAlwaysOn = new List<PlainOba>();
            this.listScheduled = new List<ScheduledOba>();
            this.listNetTriggered = new List<ScheduledOba>();
            this.listBwAlwaysOn = new List<BackgroundWorker>();
            if (this.ReadConfigurationValues())
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ReadConfigurationValues ready");
                }

                if (!this.ValidateObas())
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaError("Not all OBAs validated OK!");
                    }
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaError("All OBAs validated OK.");
                    }
                    rc = true;
                }
            }
            // The collected entries are released once the check is done; the next DoTheWork,
            // ValidateTest or ObaVersions call creates new lists.
            this.listRunOnce = null;
            this.listAlwaysOn = null;
            this.listScheduled = null;
            this.listBwAlwaysOn = null;

            return rc;
        }
        /// <summary>
        /// Loads the configuration with no Changed subscriber, so nothing is filtered or collected.
        /// It returns true when LoadConfiguration reports more than zero items. It catches nothing
        /// itself, so stream or parse errors propagate; Test catches them for testmethod 4.
        /// </summary>
        public bool TestXmlReader()
        {
            bool rc = false;

            // With no handler attached, loading only counts entries.
            ServiceAgentConfiguration cdin = new ServiceAgentConfiguration();

            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("reading configuration using reader");
            }
            StreamResourceInfo xmlStream = Application.GetResourceStream(new Uri("agentconfiguration.xml", UriKind.Relative));

            // A count of 0 gives false, and so does any negative value.
            int numitems = cdin.LoadConfiguration(xmlStream.Stream);
            rc = numitems > 0;

            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("Finished configuration using reader: items:" + numitems);
            }

            xmlStream.Stream.Close();
            xmlStream = null;

            cdin = null;

            return rc;
        }
        /// <summary>
        /// Maps testmethod to a run: 1 is normal start, 2 is after crash, 3 is after update, and 4
        /// runs only TestXmlReader. Any other value keeps NormalStart. It returns true whenever
        /// DoTheWork returns without throwing, so true does not mean OBAs ran. OBAs started here
        /// still call back into ObaCallBackHandler and can trigger NotifyComplete.
        /// </summary>
        public bool Test(int testmethod)
        {
            bool rc = false;
            try
            {
                InvocationType itype = InvocationType.NormalStart;
                switch (testmethod)
                {
                    case 1:
                        itype = InvocationType.NormalStart;
                        break;
                    case 2:
                        itype = InvocationType.AfterCrashStart;
                        break;
                    case 3:
                        itype = InvocationType.AfterUpdateStart;
                        break;

                    case 4:
                        // Returning from inside the try means an exception from TestXmlReader is
                        // caught below and yields false.
                        return this.TestXmlReader();

                }
                // DoTheWork's own return value is not used here; only the absence of an exception
                // sets rc.
                this.DoTheWork(itype);
                rc = true;
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Test run");
                    CObaWfEtwLogging.Instance().MemStats();
                }
            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Test: exception" + e.ToString());
                    CObaWfEtwLogging.Instance().MemStats();
                }
            }
            return rc;
        }

        /// <summary>
        /// Returns true whatever the state, and reads no input.
        /// </summary>
        private bool TestingMode()
        {
            bool rc = true;
            return rc;

        }
        public System.Reflection.MethodInfo GetMethodInfo(Type agt, ref string mname)
        {
            //
            // get the proper entry method according to the situation, so as to allow OBA to do something different
            // after update (etc.) than what they do after normal start
            //
            string emethod = "ObaFwkOnBoot";
            // RunMode values not listed below keep the ObaFwkOnBoot default assigned above.
            switch (this.RunMode)
            {
                case InvocationType.AfterCrashStart:
                    emethod = "ObaFwkOnRestartAfterUnexpectedTermination";
                    break;
                case InvocationType.AfterUpdateStart:
                    emethod = "ObaFwkOnRestartAfterUpdate";
                    break;
                case InvocationType.NormalStart:
                    emethod = "ObaFwkOnBoot";
                    break;
                case InvocationType.Testing:
                    emethod = "Test";
                    break;
            }
            // Type.GetMethod(string) finds public methods only, static or instance, and throws
            // AmbiguousMatchException if several overloads share the name. Callers invoke the
            // result with no arguments, so an entry method with parameters fails at Invoke.
            MethodInfo method = agt.GetMethod(emethod);
            // mname receives the chosen name even when the lookup fails, so the caller can log
            // which method was missing.
            mname = emethod;
            if (method != null)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("GetMethodInfo:" + mname);
                }

            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("GetMethodInfo:" + mname + " not found");
                }
            }
            return method;
        }
        /// <summary>
        /// Returns true only when the assembly named aname loads and contains a type whose full
        /// name is cname. Any exception from loading, such as a missing or malformed assembly, is
        /// logged and yields false. Assemblies cannot be unloaded from an AppDomain, so a
        /// successful check leaves the assembly loaded for the later Assembly.Load in the workers.
        /// </summary>
        private bool CheckSingleOba(string aname, string cname)
        {
            bool rc = true;
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("CheckSingleOba checking:" + aname + "/" + cname);
            }
            try
            {
                // Assembly.Load takes a display name, either simple or fully qualified with
                // version and key.
                Assembly ass = Assembly.Load(aname);
                // cname must include its namespace. With throwOnError false, a missing type gives
                // null instead of an exception.
                Type onbType = ass.GetType(cname, false);
                if (onbType == null)
                {
                    rc = false;
                }
            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("CheckSingleOba exception:" + e.Message + " - " + aname + "/" + cname);
                }
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Same test as ValidToRun, except that an entry with a RunIfProcessMemory condition is
        /// rejected without any evaluation. cdin_ChangedForVersions uses it.
        /// </summary>
        private bool ValidToRunForVersions(ObaData obad)
        {
            bool validtorun = false;
            // Only entries without RunIfProcessMemory reach ValidToRun; for the others validtorun
            // stays false.
            if (obad.RunIfProcessMemory == null)
            {
                //
                // in version mode we skip runifprocessmemory oba's
                //
                validtorun = this.ValidToRun(obad);
            }

            return validtorun;
        }

        /// <summary>
        /// Decides in three stages whether one configuration entry may run. First, the first
        /// NotRunIf condition present can veto it. Second, RunIfDeviceMemory and RunIfProcessMemory
        /// must each pass if present, and either one passing makes the entry valid without
        /// consulting the OR list. Third, the OR list must have one passing condition, or be empty.
        /// A valid entry must finally load through CheckSingleOba.
        /// </summary>
        private bool ValidToRun(ObaData obad)
        {
            bool validtorun = false;

            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run " + obad.Typename);
            }
            //
            // first we inspect restrictions that prevent running the OBA, i.e. things that should be false
            // if the OBA is to be run
            //
            bool nogo = false;
            // Only one veto is evaluated, because the chain uses else-if. If both
            // NotRunIfRegKeyExists and NotRunIfRegValueExists are set, only the key check runs.
            // Precedence is: key exists, value exists, value true, value false.
            if (obad.NotRunIfRegKeyExists != null)
            {
                string regkey = obad.NotRunIfRegKeyExists.RegistryKey;
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Checking if regkey exists to prevent OBA running: reg key:" + regkey);
                }
                // SubkeyExists returning true means the key is there, which here means do not run.
                nogo = ObaFrameworkConfiguration.SubkeyExists(regkey);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Checking if regkey exists to prevent OBA running: reg key:" + regkey + ":" + nogo);
                }

            }
            else if (obad.NotRunIfRegValueExists != null)
            {
                string regkey = obad.NotRunIfRegValueExists.RegistryKey;
                string regvalue = obad.NotRunIfRegValueExists.RegistryValue;
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Checking if reg value exists to prevent OBA running: reg key:" + regkey + ":value:" + regvalue);
                }
                nogo = ObaFrameworkConfiguration.ValueExists(regkey, regvalue);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Checking if reg value exists to prevent OBA running: reg key:" + regkey + ":value:" + regvalue + ":" + nogo);
                }
            }
            else if (obad.NotRunIfRegValueIsTrue != null)
            {
                string regkey = obad.NotRunIfRegValueIsTrue.RegistryKey;
                string regvalue = obad.NotRunIfRegValueIsTrue.RegistryValue;
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Checking if prevent running : reg key is true:" + regkey + ":value:" + regvalue);
                }
                nogo = ObaFrameworkConfiguration.ValueIsTrue(regkey, regvalue);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Checking if prevent running: reg key is true:" + regkey + ":value:" + regvalue + ":" + nogo);
                }
            }
            else if (obad.NotRunIfRegValueIsFalse != null)
            {
                string regkey = obad.NotRunIfRegValueIsFalse.RegistryKey;
                string regvalue = obad.NotRunIfRegValueIsFalse.RegistryValue;
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Checking if prevent running : reg key is false:" + regkey + ":value:" + regvalue);
                }
                nogo = ObaFrameworkConfiguration.ValueIsFalse(regkey, regvalue);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Checking if prevent running: reg key is false:" + regkey + ":value:" + regvalue + ":" + nogo);
                }
            }
            // A veto ends the check before the memory conditions and before the assembly load.
            if (nogo)
            {
                return false;
            }
            //
            // then we inspect restrictions that allow running the OBA, as well as restrictions that must be true
            // in addition
            //
            if (obad.RunIfDeviceMemory != null)
            {
                // DeviceTotalMemory is in bytes, so the limit is scaled from megabytes. A limit of
                // 512 becomes 512 × 1024 × 1024 = 536870912, and the device must report strictly
                // more than that; exactly 536870912 fails.
                long tmr = DeviceStatus.DeviceTotalMemory;
                long mem = obad.RunIfDeviceMemory.MemoryLimitInMegabytes;
                mem = mem * 1024 * 1024;
                if (tmr > mem)
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Total memory above limit " + mem + ", OK to run");
                    }
                    validtorun = true;
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Total memory below limit " + mem + ", NOT OK to run");
                    }
                    // A failed AND condition returns at once, skipping the OR list and the
                    // assembly check.
                    return false;
                }
            }
            if (obad.RunIfProcessMemory != null)
            {
                // This check uses >=, unlike the strict > for device memory. A 300 MB limit
                // becomes 314572800 bytes, and a ProcessCommittedLimit of exactly 314572800
                // passes.
                ulong tmr = MemoryManager.ProcessCommittedLimit;
                ulong mem = obad.RunIfProcessMemory.MemoryLimitInMegabytes;
                mem = mem * 1024 * 1024;
                if (tmr >= mem)
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Process memory " + tmr + " above limit " + mem + ", OK to run");
                    }
                    validtorun = true;
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Process memory " + tmr + " below limit " + mem + ", NOT OK to run");
                    }
                    // As with device memory, a failed process-memory condition vetoes the entry
                    // outright.
                    return false;
                }
            }
            // The OR list counts as present when any one of these nine conditions is set.
            // RunIfDeviceMemory and RunIfProcessMemory are not part of it, so an entry carrying
            // only those keeps the result they produced.
            bool restrictionspresent =         obad.RunIfProcessMemoryOr != null || 
                                               obad.RunIfRegKeyExists != null || 
                                               obad.RunIfRegValueExists != null || 
                                               obad.RunIfRegValueIsTrue != null || 
                                               obad.RunIfRegValueIsFalse != null ||
                                               obad.RunIfRegStringMatch != null ||
                                               obad.RunIfRegStringNoMatch != null ||
                                               obad.RunIfRegStringMatchHead != null ||
                                               obad.RunIfRegStringMatchTail != null;
            if (restrictionspresent)
            {
                //
                // if we have valid processmemory in the or list, but not in the and list, and it is ok to run, just skip the rest
                //
                if (!validtorun && obad.RunIfProcessMemoryOr != null)
                {
                    ulong tmr = MemoryManager.ProcessCommittedLimit;
                    ulong mem = obad.RunIfProcessMemoryOr.MemoryLimitInMegabytes;
                    mem = mem * 1024 * 1024;
                    // Same megabyte scaling and >= rule as RunIfProcessMemory. A failure here does
                    // not return; it just leaves the next OR condition to be tried.
                    if (tmr >= mem)
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("RunIfProcessMemoryOr memory " + tmr + " above limit " + mem + ", OK to run");
                        }
                        validtorun = true;
                    }
                    else
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("RunIfProcessMemoryOr memory " + tmr + " below limit " + mem + ", NOT OK to run");
                        }
                    }
                }
                // Each OR condition runs only while nothing has passed yet, so evaluation stops at
                // the first success and later registry reads are skipped. The order of these
                // blocks is their precedence.
                if (!validtorun && obad.RunIfRegKeyExists != null)
                {
                    string regkey = obad.RunIfRegKeyExists.RegistryKey;
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if regkey exists : reg key:" + regkey);
                    }
                    // On this side a present subkey allows the run, the mirror image of the veto
                    // check above.
                    validtorun = ObaFrameworkConfiguration.SubkeyExists(regkey);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if regkey exists: reg key:" + regkey + ":" + validtorun);
                    }
                }
                if (!validtorun && obad.RunIfRegValueExists != null)
                {
                    string regkey = obad.RunIfRegValueExists.RegistryKey;
                    string regvalue = obad.RunIfRegValueExists.RegistryValue;
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if reg value exists: reg key:" + regkey + ":value:" + regvalue);
                    }
                    validtorun = ObaFrameworkConfiguration.ValueExists(regkey, regvalue);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if reg value exists : reg key:" + regkey + ":value:" + regvalue + ":" + validtorun);
                    }
                }
                if (!validtorun && obad.RunIfRegValueIsTrue != null)
                {
                    string regkey = obad.RunIfRegValueIsTrue.RegistryKey;
                    string regvalue = obad.RunIfRegValueIsTrue.RegistryValue;
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key is true:" + regkey + ":value:" + regvalue);
                    }
                    validtorun = ObaFrameworkConfiguration.ValueIsTrue(regkey, regvalue);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key is true:" + regkey + ":value:" + regvalue + ":" + validtorun);
                    }
                }
                if (!validtorun && obad.RunIfRegValueIsFalse != null)
                {
                    string regkey = obad.RunIfRegValueIsFalse.RegistryKey;
                    string regvalue = obad.RunIfRegValueIsFalse.RegistryValue;
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key is false:" + regkey + ":value:" + regvalue);
                    }
                    validtorun = ObaFrameworkConfiguration.ValueIsFalse(regkey, regvalue);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key is false:" + regkey + ":value:" + regvalue + ":" + validtorun);
                    }
                }
                // The four string conditions pass their ComparisonString to
                // ObaFrameworkConfiguration. Head and tail matching share
                // ValueStringPartialComparison and differ only in its last argument: true for
                // head, false for tail.
                if (!validtorun && obad.RunIfRegStringMatch != null)
                {
                    string regkey = obad.RunIfRegStringMatch.RegistryKey;
                    string regvalue = obad.RunIfRegStringMatch.RegistryValue;
                    string comprsn = obad.RunIfRegStringMatch.ComparisonString;
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key:" + regkey + ":value:" + regvalue + ":data:" + comprsn);
                    }
                    validtorun = ObaFrameworkConfiguration.ValueStringMatches(regkey, regvalue, comprsn);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key:" + regkey + ":value:" + regvalue + ":data:" + comprsn + ":" + validtorun);
                    }
                }
                if (!validtorun && obad.RunIfRegStringNoMatch != null)
                {
                    string regkey = obad.RunIfRegStringNoMatch.RegistryKey;
                    string regvalue = obad.RunIfRegStringNoMatch.RegistryValue;
                    string comprsn = obad.RunIfRegStringNoMatch.ComparisonString;
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key:" + regkey + ":value:" + regvalue + ":data:" + comprsn);
                    }
                    validtorun = ObaFrameworkConfiguration.ValueStringNoMatch(regkey, regvalue, comprsn);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key:" + regkey + ":value:" + regvalue + ":data:" + comprsn + ":" + validtorun);
                    }
                }
                if (!validtorun && obad.RunIfRegStringMatchHead != null)
                {
                    string regkey = obad.RunIfRegStringMatchHead.RegistryKey;
                    string regvalue = obad.RunIfRegStringMatchHead.RegistryValue;
                    string comprsn = obad.RunIfRegStringMatchHead.ComparisonString;
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key:" + regkey + ":value:" + regvalue + ":data:" + comprsn);
                    }
                    validtorun = ObaFrameworkConfiguration.ValueStringPartialComparison(regkey, regvalue, comprsn, true);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key:" + regkey + ":value:" + regvalue + ":data:" + comprsn + ":" + validtorun);
                    }
                }
                if (!validtorun && obad.RunIfRegStringMatchTail != null)
                {
                    string regkey = obad.RunIfRegStringMatchTail.RegistryKey;
                    string regvalue = obad.RunIfRegStringMatchTail.RegistryValue;
                    string comprsn = obad.RunIfRegStringMatchTail.ComparisonString;
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key:" + regkey + ":value:" + regvalue + ":data:" + comprsn);
                    }
                    validtorun = ObaFrameworkConfiguration.ValueStringPartialComparison(regkey, regvalue, comprsn, false);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to run : reg key:" + regkey + ":value:" + regvalue + ":data:" + comprsn + ":" + validtorun);
                    }
                }
            }
            else
            {
                // With no OR conditions the entry is valid, either because it had no conditions at
                // all or because its memory conditions already passed.
                validtorun = true;
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("No rules to prevent to run " + obad.Typename + ":" + validtorun);
                }
            }

            // CheckSingleOba runs last and only for entries still valid, so an assembly is loaded
            // only after every registry and memory rule has allowed it.
            if (validtorun)
            {
                //
                // and finally we check that the assembly and class can be loaded
                //
                if (!this.CheckSingleOba(obad.Assemblyname, obad.Typename))
                {
                    // A load or type-lookup failure overrides everything that passed above.
                    validtorun = false;
                }
            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("No OBA to run " + obad.Typename + ":" + validtorun);
                }
            }
            return validtorun;
        }

        /// <summary>
        /// Same steps as ReadConfigurationValues, but with cdin_ChangedForVersions as the handler:
        /// entries with RunIfProcessMemory are dropped, and no scheduled or network-triggered entry
        /// is ever added. The lists must be created before the call.
        /// </summary>
        private bool ReadConfigurationValuesForVersions()
        {
            bool matches = false;
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Starting to read configuration");
                }

                ServiceAgentConfiguration cdin = new ServiceAgentConfiguration();
                // The lists are filled only by the subscribed handler, so it has to be attached
                // before LoadConfiguration.
                cdin.Changed += new ServiceAgentConfiguration.ChangedEventHandler(this.cdin_ChangedForVersions);

                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("reading configuration");
                }

                StreamResourceInfo xmlStream = Application.GetResourceStream(new Uri("agentconfiguration.xml", UriKind.Relative));
                cdin.LoadConfiguration(xmlStream.Stream);

                // The stream is no longer needed once LoadConfiguration returns; Close after
                // Dispose does nothing further.
                xmlStream.Stream.Dispose();
                xmlStream.Stream.Close();
                xmlStream = null;
                // A full collection, then waiting for finalizers, then another collection, so
                // objects released by those finalizers are reclaimed too.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                // True when at least one list gained an entry. If every entry was filtered out, or
                // the configuration had none, there is nothing to run.
                if ((this.listRunOnce.Count > 0) ||
                    (this.listAlwaysOn.Count > 0) ||
                    (this.listScheduled.Count > 0) ||
                    (this.listNetTriggered.Count > 0))
                {
                    matches = true;
                }
                // Removing with a new delegate instance works because delegates compare equal by
                // target and method. Afterwards the configuration object no longer references this
                // agent.
                cdin.Changed -= new ServiceAgentConfiguration.ChangedEventHandler(this.cdin_ChangedForVersions);
                cdin = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Configuration released");
                }

            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    // Any exception is logged and yields false, including a NullReferenceException
                    // when the lists were not created first. Callers read false as nothing to run.
                    CObaWfEtwLogging.Instance().ObaError("reading confguration crashed:" + e.ToString());
                }
            }
            return matches;
        }

        /// <summary>
        /// Version-mode counterpart of cdin_Changed. It filters with ValidToRunForVersions and
        /// treats run-once and always-on entries the same way. It never copies ScheduleIf
        /// restrictions and never appends a ScheduledOba to a list.
        /// </summary>
        private void cdin_ChangedForVersions(object sender, ObaDataEventArgs e)
        {
            ObaData obad = e.item;
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("Agent:" + obad.Assemblyname + ":Type:" + obad.Typename + ":" + obad.ObaType);
            }
            if (this.ValidToRunForVersions(obad))
            {
                if (obad.ObaType == ObaData.ObaTypeEnum.RunOnce)
                {
                    PlainOba oba = new PlainOba();
                    oba.AssemblyName = obad.Assemblyname;
                    oba.ClassTypeName = obad.Typename;
                    // Only the presence of NotRunAfterCrash matters; its content is not read. The
                    // resulting flag makes the processing loops skip the entry when RunMode is
                    // AfterCrashStart.
                    if (obad.NotRunAfterCrash != null)
                    {
                        oba.NoRestartAfterCrash = true;
                    }
                    else
                    {
                        oba.NoRestartAfterCrash = false;
                    }
                    this.listRunOnce.Add(oba);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Adding runonce:" + obad.Typename);
                    }
                }
                else if (obad.ObaType == ObaData.ObaTypeEnum.AlwaysOn)
                {
                    PlainOba oba = new PlainOba();
                    oba.AssemblyName = obad.Assemblyname;
                    oba.ClassTypeName = obad.Typename;
                    if (obad.NotRunAfterCrash != null)
                    {
                        oba.NoRestartAfterCrash = true;
                    }
                    else
                    {
                        oba.NoRestartAfterCrash = false;
                    }
                    this.listAlwaysOn.Add(oba);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Adding alwayson:" + obad.Typename);
                    }
                }
                else if ((obad.ObaType == ObaData.ObaTypeEnum.Scheduled) ||
                         (obad.ObaType == ObaData.ObaTypeEnum.NetTriggered))
                {
                    //
                    // this does nothing, scheduled OBAs are not collected here
                    //
                    ScheduledOba schoba = new ScheduledOba();
                    // The ScheduledOba is filled in here but is not stored in any list.
                    schoba.AssemblyName = obad.Assemblyname;
                    schoba.ClassTypeName = obad.Typename;
                    if (obad.NotRunAfterCrash != null)
                    {
                        schoba.NoRestartAfterCrash = true;
                    }
                    else
                    {
                        schoba.NoRestartAfterCrash = false;
                    }
                }
            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("not running due to config not valid:" + obad.Typename);
                }
            }
        }

        /// <summary>
        /// Reads agentconfiguration.xml from the application package and hands each entry to
        /// cdin_Changed, which fills the four lists. It returns true when any list is non-empty
        /// afterwards. The lists are appended to and never cleared here, so DoTheWork, ValidateTest
        /// and ObaVersions each create them fresh before calling.
        /// </summary>
        private bool ReadConfigurationValues()
        {
            bool matches = false;
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Starting to read configuration");
                }

                ServiceAgentConfiguration cdin = new ServiceAgentConfiguration();
                cdin.Changed += new ServiceAgentConfiguration.ChangedEventHandler(this.cdin_Changed);

                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("reading configuration");
                }

                // A relative Uri, resolved by GetResourceStream against the application package.
                StreamResourceInfo xmlStream = Application.GetResourceStream(new Uri("agentconfiguration.xml", UriKind.Relative));
                cdin.LoadConfiguration(xmlStream.Stream);

                xmlStream.Stream.Dispose();
                xmlStream.Stream.Close();
                xmlStream = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The second collection reclaims objects that the finalizers released.
                GC.Collect();
                if ((this.listRunOnce.Count > 0) ||
                    (this.listAlwaysOn.Count > 0) ||
                    (this.listScheduled.Count > 0) ||
                    (this.listNetTriggered.Count > 0))
                {
                    matches = true;
                }
                // After unsubscribing, nothing in the configuration object points back to this
                // agent.
                cdin.Changed -= new ServiceAgentConfiguration.ChangedEventHandler(this.cdin_Changed);
                cdin = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Configuration released");
                }

            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaError("reading confguration crashed:" + e.ToString());
                }
            }
            return matches;
        }

        /// <summary>
        /// Turns one configuration entry into a list item when ValidToRun accepts it. RunOnce and
        /// AlwaysOn entries become a PlainOba. Scheduled and NetTriggered entries become a
        /// ScheduledOba carrying any ScheduleIf restrictions. Any other ObaType value is dropped.
        /// </summary>
        private void cdin_Changed(object sender, ObaDataEventArgs e)
        {
            ObaData obad = e.item;
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("Agent:" + obad.Assemblyname + ":Type:" + obad.Typename + ":" + obad.ObaType);
            }
            // ValidToRun has already loaded the assembly and type by the time an entry is added.
            if (this.ValidToRun(obad))
            {
                // Run-once entries are later invoked one after another on a single worker.
                if ( obad.ObaType == ObaData.ObaTypeEnum.RunOnce)
                {
                    PlainOba oba = new PlainOba();
                    oba.AssemblyName = obad.Assemblyname;
                    oba.ClassTypeName = obad.Typename;
                    if (obad.NotRunAfterCrash != null)
                    {
                        oba.NoRestartAfterCrash = true;
                    }
                    else
                    {
                        oba.NoRestartAfterCrash = false;
                    }
                    this.listRunOnce.Add(oba);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Adding runonce:" + obad.Typename);
                    }
                }
                else if (obad.ObaType == ObaData.ObaTypeEnum.AlwaysOn)
                {
                    // Always-on entries each get their own worker later, after the run-once loop
                    // has released the gate.
                    PlainOba oba = new PlainOba();
                    oba.AssemblyName = obad.Assemblyname;
                    oba.ClassTypeName = obad.Typename;
                    if (obad.NotRunAfterCrash != null)
                    {
                        oba.NoRestartAfterCrash = true;
                    }
                    else
                    {
                        oba.NoRestartAfterCrash = false;
                    }
                    this.listAlwaysOn.Add(oba);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("Adding alwayson:" + obad.Typename);
                    }
                }
                else if ((obad.ObaType == ObaData.ObaTypeEnum.Scheduled) ||
                         (obad.ObaType == ObaData.ObaTypeEnum.NetTriggered))
                {
                    ScheduledOba schoba = new ScheduledOba();
                    schoba.AssemblyName = obad.Assemblyname;
                    schoba.ClassTypeName = obad.Typename;
                    if (obad.NotRunAfterCrash != null)
                    {
                        schoba.NoRestartAfterCrash = true;
                    }
                    else
                    {
                        schoba.NoRestartAfterCrash = false;
                    }
                    //
                    // special install time restrictions are to be transferred to the agent from the oba
                    //
                    if (obad.ScheduleIfRegValueIsTrue != null)
                    {
                        // Any combination of the four ScheduleIf restrictions can be set; each one
                        // is copied independently.
                        schoba.scheduleIfRegistryValueIsTrue = obad.ScheduleIfRegValueIsTrue;
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("Adding ScheduleIfRegValueIsTrue restriction to:" + obad.Typename + ":" + schoba.scheduleIfRegistryValueIsTrue.RegistryKey + "/" + schoba.scheduleIfRegistryValueIsTrue.RegistryValue);
                        }
                    }
                    if (obad.ScheduleIfRegValueIsFalse != null)
                    {
                        schoba.scheduleIfRegistryValueIsFalse = obad.ScheduleIfRegValueIsFalse;
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("Adding ScheduleIfRegValueIsFalse restriction to:" + obad.Typename + ":" + schoba.scheduleIfRegistryValueIsFalse.RegistryKey + "/" + schoba.scheduleIfRegistryValueIsFalse.RegistryValue);
                        }
                    }
                    if (obad.ScheduleIfRegKeyDoesNotExist != null)
                    {
                        schoba.scheduleIfRegKeyDoesNotExist = obad.ScheduleIfRegKeyDoesNotExist;
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("Adding ScheduleIfRegKeyDoesNotExist restriction to:" + obad.Typename + ":" + schoba.scheduleIfRegKeyDoesNotExist.RegistryKey);
                        }
                    }
                    if (obad.ScheduleIfRegValueDoesNotExist != null)
                    {
                        schoba.scheduleIfRegValueDoesNotExist = obad.ScheduleIfRegValueDoesNotExist;
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("Adding ScheduleIfRegValueDoesNotExist restriction to:" + obad.Typename + ":" + schoba.scheduleIfRegValueDoesNotExist.RegistryKey + "/" + schoba.scheduleIfRegValueDoesNotExist.RegistryValue);
                        }
                    }

                    // A Scheduled entry without a Schedule element is logged and dropped, so it is
                    // neither run nor counted in totalobainit.
                    if (obad.ObaType == ObaData.ObaTypeEnum.Scheduled)
                    {
                        if (obad.Schedule != null)
                        {
                            // Due and Period are taken from the Schedule as they are; no range
                            // check is made here.
                            schoba.Due = obad.Schedule.Due;
                            schoba.Period = obad.Schedule.Period;
                            this.listScheduled.Add(schoba);
                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaInfo("Adding scheduled:" + obad.Typename);
                            }
                        }
                        else
                        {
                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaError("Not added, no schedule!! for:" + obad.Typename);
                            }

                        }
                    }
                    else if (obad.ObaType == ObaData.ObaTypeEnum.NetTriggered)
                    {
                        // Network-triggered entries need no schedule; they are added without Due
                        // or Period.
                        this.listNetTriggered.Add(schoba);
                    }
                }
            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("not running due to config not valid:" + obad.Typename);
                }
            }
        }
        /// <summary>
        /// Runs CheckSingleOba on every entry in the four lists and stores the result in IsValid.
        /// It returns false if any entry fails, but removes nothing, so failing entries still count
        /// toward totalobainit. For entries collected by cdin_Changed this repeats the load already
        /// done in ValidToRun. ObaVersions reads IsValid; the processing loops in this class do
        /// not.
        /// </summary>
        private bool ValidateObas()
        {
            bool retval = true;

            foreach (PlainOba pob in this.listAlwaysOn)
            {
                if (!this.CheckSingleOba(pob.AssemblyName, pob.ClassTypeName))
                {
                    retval = false;
                    pob.IsValid = false;
                }
                else
                {
                    pob.IsValid = true;
                }
            }
            foreach (PlainOba pob in this.listRunOnce)
            {
                if (!this.CheckSingleOba(pob.AssemblyName, pob.ClassTypeName))
                {
                    retval = false;
                    pob.IsValid = false;
                }
                else
                {
                    pob.IsValid = true;
                }
            }
            foreach (ScheduledOba pob in this.listScheduled)
            {
                if (!this.CheckSingleOba(pob.AssemblyName, pob.ClassTypeName))
                {
                    retval = false;
                    pob.IsValid = false;
                }
                else
                {
                    pob.IsValid = true;
                }
            }
            foreach (ScheduledOba pob in this.listNetTriggered)
            {
                if (!this.CheckSingleOba(pob.AssemblyName, pob.ClassTypeName))
                {
                    retval = false;
                    pob.IsValid = false;
                }
                else
                {
                    pob.IsValid = true;
                }
            }
            return retval;
        }
        /// <summary>
        /// Runs one agent invocation: it records the invocation type, rebuilds the lists, collects
        /// and checks entries, sets the completion total, then starts every kind of OBA. It returns
        /// true only when there is nothing to wait for, meaning no entries or an unreadable
        /// configuration. The lifecycle overrides read true as leave to call NotifyComplete at
        /// once; false leaves completion to ObaCallBackHandler.
        /// </summary>
        private bool DoTheWork(InvocationType itype)
        {
            bool retval = false;

            // RunMode must be set before any OBA starts, because GetMethodInfo and the
            // NoRestartAfterCrash checks read it, partly from worker threads.
            this.RunMode = itype;

            this.listRunOnce = new List<PlainOba>();
            this.listAlwaysOn = new List<PlainOba>();
            this.listScheduled = new List<ScheduledOba>();
            this.listNetTriggered = new List<ScheduledOba>();
            // listBwAlwaysOn is recreated too: aobw_DoWork adds to it, and ObaCallBackHandler
            // clears and nulls it at completion.
            this.listBwAlwaysOn = new List<BackgroundWorker>();
            if (this.ReadConfigurationValues())
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ReadConfigurationValues ready");
                }
                
                // A validation failure is only logged; processing goes on with all collected
                // entries.
                if (!this.ValidateObas())
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaError("Not all OBAs validated OK!");
                    }
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("All OBAs validated OK.");
                    }
                }
                // Every collected entry across all four lists is counted here, and each
                // ObaCallBackHandler call lowers this total by one, also the one that
                // ObaWillNotCallBack makes for an entry that is skipped or fails.
                totalobainit = this.listAlwaysOn.Count + this.listRunOnce.Count + this.listScheduled.Count + this.listNetTriggered.Count;

                // ProcessRunOnceObas takes cdeSingleOba before its worker starts, and the worker
                // gives it back only after its whole list. ProcessAlwaysOnObas waits on the same
                // event on this thread, so always-on OBAs start only after every run-once entry
                // method has returned or failed. Scheduled and network-triggered entries start in
                // between, without that wait.
                this.ProcessRunOnceObas();
                this.ProcessScheduledObas();
                this.ProcessNetworkTriggeredObas();
                this.ProcessAlwaysOnObas();
            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ReadConfigurationValues returns false, no OBAs to run!");
                }
                // No entries, or no readable configuration: no callback will come, so true lets
                // the caller complete right away.
                retval = true;
            }
            return retval;
        }
        /// <summary>
        /// Appends a run-once entry directly, bypassing ValidToRun. NoRestartAfterCrash and IsValid
        /// keep their defaults, and listRunOnce must already exist.
        /// </summary>
        private void ofwc_runOnceOba(string assemblyName, string classTypeName)
        {
            PlainOba pob = new PlainOba();
            pob.AssemblyName = assemblyName;
            pob.ClassTypeName = classTypeName;
            this.listRunOnce.Add(pob);
        }

        /// <summary>
        /// Scheduled counterpart of ofwc_runOnceOba. It takes Due and Period from its arguments and
        /// carries no ScheduleIf restrictions.
        /// </summary>
        private void ofwc_scheduledOba(string assemblyName, string classTypeName, int due, int period)
        {
            ScheduledOba schob = new ScheduledOba();
            schob.AssemblyName = assemblyName;
            schob.ClassTypeName = classTypeName;
            schob.Due = due;
            schob.Period = period;
            this.listScheduled.Add(schob);
        }

        /// <summary>
        /// Always-on counterpart of ofwc_runOnceOba, with the same bypass and defaults.
        /// </summary>
        private void ofwc_alwaysOnOba(string assemblyName, string classTypeName)
        {
            PlainOba pob = new PlainOba();
            pob.AssemblyName = assemblyName;
            pob.ClassTypeName = classTypeName;
            this.listAlwaysOn.Add(pob);
        }
        /// <summary>
        /// Normal-start entry point. okToComplete is true when DoTheWork had nothing to wait for,
        /// or when it threw; otherwise NotifyComplete is left to ObaCallBackHandler once both
        /// counters reach zero.
        /// </summary>
        protected override void OnBoot()
        {
            bool okToComplete = false;
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnBoot");
                }
                okToComplete = this.DoTheWork(InvocationType.NormalStart);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnBoot: did the work");
                }
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().MemStats();
                }

            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaError("ObaFrameworkAgent:Exception in OnBoot():" + e.Message);
                    CObaWfEtwLogging.Instance().MemStats();
                }
                // After an exception, NotifyComplete is called below no matter how many OBAs had
                // already started.
                okToComplete = true;
            }
            int collectcount = 0;
            // The pre-increment runs the loop 19 times, for collectcount 1 through 19, each with a
            // collection and a 500 ms sleep. OnBoot therefore lingers at least 19 × 500 ms = 9.5
            // seconds before it can complete. The two restart overrides have no such loop.
            while (++collectcount < 20)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnBoot collecting before exit");
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                System.Threading.Thread.Sleep(500);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnBoot collected before exit");
                }
            }
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnBoot collected and exit");
            }
            if (okToComplete)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnBoot calls NotifyComplete");
                }
                // Reached only on the immediate-completion path; in every other case the final
                // callback calls NotifyComplete.
                this.NotifyComplete();
            }
        }

        /// <summary>
        /// Crash-restart entry point, like OnBoot but without the collection loop. Under
        /// AfterCrashStart, entries flagged NoRestartAfterCrash are skipped, and the other OBAs
        /// receive ObaFwkOnRestartAfterUnexpectedTermination.
        /// </summary>
        protected override void OnRestartAfterUnexpectedTermination()
        {
            bool okToComplete = false;
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnRestartAfterUnexpectedTermination");
                }
                okToComplete = this.DoTheWork(InvocationType.AfterCrashStart);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnRestartAfterCrash finishing.");
                }
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().MemStats();
                }

            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaError("ObaFrameworkAgent:Exception in OnRestartAfterUnexpectedTermination:" + e.Message);
                    CObaWfEtwLogging.Instance().MemStats();
                }
                okToComplete = true;
            }
            if (okToComplete)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnRestartAfterUnexpectedTermination calls NotifyComplete");
                }
                this.NotifyComplete();
            }
        }

        /// <summary>
        /// Update-restart entry point with the same completion rules. OBAs receive
        /// ObaFwkOnRestartAfterUpdate, and no entry is skipped for NoRestartAfterCrash.
        /// </summary>
        protected override void OnRestartAfterUpdate()
        {
            bool okToComplete = false;
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnRestartAfterUpdate");
                }
                okToComplete = this.DoTheWork(InvocationType.AfterUpdateStart);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnRestartAfterUpdate finishing.");
                }
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().MemStats();
                }

            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaError("ObaFrameworkAgent:Exception in OnRestartAfterUpdate:" + e.Message);
                    CObaWfEtwLogging.Instance().MemStats();
                }
                okToComplete = true;
            }
            if (okToComplete)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:OnRestartAfterUpdate calls NotifyComplete");
                }
                this.NotifyComplete();
            }
        }
        /// <summary>
        /// Builds a (name, version) pair for one OBA by creating an instance and calling its public
        /// parameterless Name and Version methods through reflection. Without Name the class name
        /// is used; without Version the OBA assembly's version is used. If the class is not found,
        /// both stay "Unknown". Nothing here catches, so load, constructor or invoke errors
        /// propagate to ObaVersions and its caller.
        /// </summary>
        private KeyValuePair<string, string> CallNameVersionMethod(string assyname, string classtype)
        {
            string TypeName="Unknown";
            string Version="Unknown";
            Assembly assemb = Assembly.Load(assyname);
            if (assemb != null)
            {
                Type onbType = assemb.GetType(classtype, false);
                if (onbType != null)
                {
                    // A public parameterless constructor is needed; the instance is used only to
                    // call Name and Version, and its entry method is not invoked.
                    object obj = Activator.CreateInstance(onbType);
                    if (obj != null)
                    {
                        MethodInfo method = onbType.GetMethod("Name");
                        if (method != null)
                        {
                            // Invoke's result is cast to string, so a Name method returning any
                            // other type throws InvalidCastException.
                            TypeName = (string)method.Invoke(obj, null);
                            method = null;
                        }
                        else
                        {
                            TypeName = classtype;
                        }
                        method = onbType.GetMethod("Version");
                        if (method != null)
                        {
                            Version = (string)method.Invoke(obj, null);
                            method = null;
                        }
                        else
                        {
                            // The fallback reads the version of the OBA's own assembly, not this
                            // agent's.
                            Version = assemb.GetName().Version.ToString();
                        }
                    }
                    onbType = null;
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaError("Could not load class " + classtype);
                    }
                }
                assemb = null;
            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaError("Could not load assembly " + assyname);
                }
            }
            return new KeyValuePair<string, string>(TypeName, Version);
        }
        /// <summary>
        /// Lists the name and version of each run-once, scheduled and always-on entry that the
        /// configuration keeps on this device; network-triggered entries are not reported. The
        /// result is empty unless the configuration yields entries and every one of them passes
        /// ValidateObas. No entry method is invoked, and the completion counters are not touched.
        /// </summary>
        public List<KeyValuePair<string, string>> ObaVersions()
        {
            List<KeyValuePair<string, string>> names = new List<KeyValuePair<string, string>>();

            this.listRunOnce = new List<PlainOba>();
            this.listAlwaysOn = new List<PlainOba>();
            this.listNetTriggered = new List<ScheduledOba>();
            this.listScheduled = new List<ScheduledOba>();
            if (this.ReadConfigurationValues())
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaVersions: ReadConfigurationValues ready");
                }

                // A single failing entry suppresses the whole report, not just its own line.
                if (!this.ValidateObas())
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaError("ObaVersions: Not all OBAs validated OK!");
                    }
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaError("ObaVersions: All OBAs validated OK.");
                    }

                    // Results are in list order: run-once first, then scheduled, then always-on.
                    foreach (PlainOba pob in this.listRunOnce)
                    {
                        if (pob.IsValid)
                        {
                            KeyValuePair<string,string> nameandversion = CallNameVersionMethod(pob.AssemblyName, pob.ClassTypeName);
                            names.Add(nameandversion);
                        }
                    }

                    foreach (ScheduledOba pob in this.listScheduled)
                    {
                        if (pob.IsValid)
                        {
                            KeyValuePair<string,string> nameandversion = CallNameVersionMethod(pob.AssemblyName, pob.ClassTypeName);
                            names.Add(nameandversion);
                        }
                    }

                    foreach (PlainOba pob in this.listAlwaysOn)
                    {
                        if (pob.IsValid)
                        {
                            KeyValuePair<string,string> nameandversion = CallNameVersionMethod(pob.AssemblyName, pob.ClassTypeName);
                            names.Add(nameandversion);
                        }
                    }
                }
            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaError("ObaVersions: Could no tread the configuration.");
                }
            }
            this.listAlwaysOn = null;
            this.listRunOnce = null;
            this.listScheduled = null;

            return names;
        }
        /// <summary>
        /// The result has the same shape CallNameVersionMethod looks for on OBAs: public,
        /// parameterless and returning string.
        /// </summary>
        public static string Version()
        {
            Assembly agentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            AssemblyName aname = agentAssembly.GetName();
            return aname.Version.ToString();
        }
        /// <summary>
        /// A fixed display name, in the same public parameterless string form as Version.
        /// </summary>
        public static string Name()
        {
            return "OBA Framework";
        }
        /// <summary>
        /// Returns true unconditionally.
        /// </summary>
        public static bool Shown()
        {
            return true;
        }

        /// <summary>
        /// Held only while ProcessRunOnceObas sets up and starts the worker. The field is cleared
        /// right after, while the worker keeps running on its own thread.
        /// </summary>
        private BackgroundWorker bwRunOnce;
        /// <summary>
        /// Always-on workers whose entry method returned. aobw_DoWork checks for null before
        /// adding, and ObaCallBackHandler clears and nulls the list when the run completes.
        /// </summary>
        private List<BackgroundWorker> listBwAlwaysOn;
        /// <summary>
        /// Public lists of the entries collected for the current run, filled by the Changed
        /// handlers and recreated before each configuration read.
        /// </summary>
        public List<PlainOba> listRunOnce;
        public List<PlainOba> listAlwaysOn;
        public List<ScheduledOba> listScheduled;
        public List<ScheduledOba> listNetTriggered;
        /// <summary>
        /// True once network-triggered OBAs have been started for the current connection.
        /// NetworkAvailabilityChanged starts them again only after a report of no network at all
        /// has cleared it.
        /// </summary>
        private bool m_networkAvailable;

        /// <summary>
        /// Starts one BackgroundWorker for the whole run-once list and returns without waiting for
        /// it. The gate is taken on the calling thread and released by bwRunOnce_DoWork when its
        /// loop ends. An empty list starts nothing and leaves the gate free.
        /// </summary>
        private void ProcessRunOnceObas()
        {
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ProcessRunOnceObas");

                }

                if (this.listRunOnce.Count > 0)
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("ProcessRunOnceObas: list > 0");

                    }
                    this.bwRunOnce = new BackgroundWorker();
                    bwRunOnce.WorkerSupportsCancellation = false;
                    bwRunOnce.WorkerReportsProgress = false;
                    bwRunOnce.DoWork += new DoWorkEventHandler(bwRunOnce_DoWork);
                    bwRunOnce.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwRunOnce_RunWorkerCompleted);

                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("ProcessRunOnceObas: start the wait");
                    }
                    // Taking the gate here, before the worker starts, means it is already held
                    // when DoTheWork reaches ProcessAlwaysOnObas. Taken inside the worker, the
                    // always-on loop could get it first.
                    this.WaitForObaResource();
                    // The agent itself is the worker argument; bwRunOnce_DoWork reads listRunOnce
                    // and GetMethodInfo through it.
                    this.bwRunOnce.RunWorkerAsync(this);
                }
            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Exception in ProcessRunOnceObas:" + e.ToString());
                }
            }
            // Clearing the field does not stop the worker that was started.
            this.bwRunOnce = null;

        }
        /// <summary>
        /// Only logs. bwRunOnce_DoWork catches its own exceptions, so e.Error carries nothing from
        /// it.
        /// </summary>
        private void bwRunOnce_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_RunWorkerCompleted");

            }
        }
        /// <summary>
        /// Invokes a public parameterless ObaFwkPrepare on agent if agt declares or inherits one.
        /// It returns true only when the method was found and returned normally. Any exception is
        /// logged and yields false, including one thrown inside the method, which Invoke wraps in
        /// TargetInvocationException.
        /// </summary>
        private bool CallPrepare(Type agt,object agent, string classtypename)
        {
            bool rc = false;
            try
            {
                string emethod = "ObaFwkPrepare";
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("CallPrepare: invoke prepare of " + classtypename);
                }

                MethodInfo method = agt.GetMethod(emethod);
                if (method != null)
                {
                    method.Invoke(agent, null);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("CallPrepare: invoked prepare of " + classtypename);
                    }
                    rc = true;
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("CallPrepare: no prepare to be invoked in " + classtypename);
                    }
                }
            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("CallPrepare: exception invoking:" + e.ToString());
                }
            }
            return rc;
        }
        /// <summary>
        /// Worker-thread body that handles run-once entries one at a time: skip after a crash,
        /// load, instantiate, pick the entry method, bind ObaCallBackEvent, count, invoke
        /// synchronously, then collect before the next entry. Skips, creation failures, missing
        /// entry methods and failed invokes all call ObaWillNotCallBack, so totalobainit still
        /// drops for those entries. The gate is released whether the loop finishes or an exception
        /// ends it.
        /// </summary>
        private void bwRunOnce_DoWork(object sender, DoWorkEventArgs e)
        {
            ObaFrameworkAgent obaAgent = e.Argument as ObaFrameworkAgent;
            try
            {
                foreach (PlainOba psoba in obaAgent.listRunOnce)
                {
                    // This reads this.RunMode; obaAgent is the same instance, passed in by
                    // ProcessRunOnceObas.
                    if (psoba.NoRestartAfterCrash && (RunMode == InvocationType.AfterCrashStart))
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork skip NoRestartAfterCrash:" + psoba.AssemblyName);
                        }
                        this.ObaWillNotCallBack(false);
                        continue;
                    }
                    // Assembly.Load and the GetType below throw on failure and have no per-entry
                    // catch. Such an exception goes to the outer catch and ends the loop for the
                    // remaining entries.
                    Assembly assemb = Assembly.Load(psoba.AssemblyName);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork loaded assembly " + psoba.AssemblyName);
                    }
                
                    // With throwOnError true, a missing type throws TypeLoadException instead of
                    // returning null.
                    Type onbType = assemb.GetType(psoba.ClassTypeName, true);
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork got the type " + psoba.ClassTypeName);
                    }
                
                    object obj = null;
                    
                    try
                    {
                        obj = Activator.CreateInstance(onbType);
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork got the instance " + psoba.ClassTypeName);
                        }
                    
                    }
                    catch (Exception ex)
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaError("bwRunOnce_DoWork: exception creating " + psoba.ClassTypeName + " instance:" + ex.ToString());
                        }
                        // Nothing has been counted for this entry yet, so false tells
                        // ObaWillNotCallBack to raise obaCount before the handler lowers it again.
                        this.ObaWillNotCallBack(false);
                        continue;

                    }
                
                    string emethodname="Unknown";
                    MethodInfo method = obaAgent.GetMethodInfo(onbType, ref emethodname);
                    if (method != null)
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork invoking the method " + emethodname);
                        }
                        // Records whether obaCount was raised for this OBA. A failed invoke is
                        // then accounted for exactly once, because ObaWillNotCallBack(true) skips
                        // its own increment.
                        bool counted = false;
                        try
                        {
                            // The event is optional: without it the OBA is still counted and
                            // invoked, but no handler is bound to it.
                            EventInfo ei = onbType.GetEvent("ObaCallBackEvent");
                            if (ei != null)
                            {
                                Type et = ei.EventHandlerType;

                                if (CObaWfEtwLogging.Instance() != null)
                                {
                                    CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork: getting event from agent " + ei.Name);
                                }

                                // Type.GetMethod(string) finds only public methods, so
                                // ObaCallBackHandler must stay public. CreateDelegate throws when
                                // the OBA's event type is not compatible with its (object,
                                // EventArgs) signature, and the catch below then skips both the
                                // count and the invocation, and releases the OBA.
                                MethodInfo miHandler = typeof(ObaFrameworkAgent).GetMethod("ObaCallBackHandler");
                                // The delegate is bound to this agent, so the callback lowers the
                                // static counters and, at zero, completes this agent.
                                Delegate d = Delegate.CreateDelegate(et, this, miHandler);
                                ei.AddEventHandler(obj, d);

                            }
                            // Counting before the invoke matters when an OBA calls back from
                            // inside its entry method. With obaCount 0 and totalobainit 1, the
                            // count goes to 1, the callback inside Invoke brings both to 0, and
                            // the run completes correctly.
                            obacountMutex.WaitOne();
                            obaCount++;
                            counted = true;
                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork: count value is  " + obaCount);
                            }
                            obacountMutex.ReleaseMutex();
                            // The call is synchronous. Exceptions from the entry method arrive
                            // wrapped in TargetInvocationException and land in the catch below,
                            // after the count has been raised.
                            method.Invoke(obj, null);
                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork invoked the method; release the OBA " + psoba.ClassTypeName);
                            }

                        }
                        catch (Exception exc)
                        {
                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork exception invoking the method " + emethodname + ":" + exc.ToString());
                            }
                            this.ObaWillNotCallBack(counted);
                        }
                        method = null;
                    }
                    else
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork Could not find the method " + emethodname + " in " + psoba.ClassTypeName);
                        }
                        // No entry method for this RunMode: the entry is accounted for as one that
                        // will not call back.
                        this.ObaWillNotCallBack(false);
                    }
                    obj = null;
                    assemb = null;
                
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork: starting to collect");
                    }
                
                    // A collection after each entry, so the previous OBA's instance is reclaimed
                    // before the next one loads.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork: collected");
                    }

                }
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("bwRunOnce_DoWork: signal event");
                }
                // Releasing the gate lets ProcessAlwaysOnObas, blocked on DoTheWork's thread, go
                // on.
                obaAgent.ReleaseObaResource();
            }
            catch (Exception ex)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Exception in bwRunOnce_DoWork:" + ex.ToString());
                }
                // Released on the failure path too; without it the always-on startup would wait
                // forever.
                obaAgent.ReleaseObaResource();
            }
        }

        /// <summary>
        /// Hands each scheduled entry to its own ScheduledObaWorker through StartProcessing, on the
        /// calling thread and without the gate. After a crash, entries flagged NoRestartAfterCrash
        /// are skipped and accounted for through ObaWillNotCallBack. An exception ends the loop and
        /// is only logged.
        /// </summary>
        private void ProcessScheduledObas()
        {
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ProcessScheduledObas");
                }
                if (this.listScheduled.Count > 0)
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("ProcessScheduledObas: list > 0");
                    }
                    foreach (ScheduledOba sob in this.listScheduled)
                    {
                        if (sob.NoRestartAfterCrash && (RunMode == InvocationType.AfterCrashStart))
                        {
                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaInfo("ProcessScheduledObas skip NoRestartAfterCrash:" + sob.AssemblyName);
                            }
                            this.ObaWillNotCallBack(false);
                            continue;
                        }
                        // The worker receives both the entry and this agent.
                        ScheduledObaWorker obw = new ScheduledObaWorker(sob, this);
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("ProcessScheduledObas: start processing:" + sob.ClassTypeName + " of " + sob.AssemblyName);
                        }
                        obw.StartProcessing();
                    }

                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("ProcessScheduledObas: nothing to process");

                    }
                }
            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Exception in ProcessScheduledObas:" + e.ToString());
                }
            }
        }

        /// <summary>
        /// Waits for the gate, starts one BackgroundWorker per always-on entry, and releases the
        /// gate as soon as every worker has been started; it does not wait for the workers
        /// themselves. After a crash, flagged entries are skipped through ObaWillNotCallBack.
        /// </summary>
        private void ProcessAlwaysOnObas()
        {
            bool gotObaresource = false;
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ProcessAlwaysOnObas");
                }

                if (this.listAlwaysOn.Count > 0)
                {

                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("ProcessAlwaysOnObas: start the wait");

                    }
                    // Blocks DoTheWork's thread, and so the lifecycle override, until
                    // bwRunOnce_DoWork releases the gate. With no run-once entries the event is
                    // still signalled, from construction or from the last release, and this
                    // returns at once.
                    gotObaresource = this.WaitForObaResource();
                    try
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("ProcessAlwaysOnObas: list > 0");

                        }

                        foreach (PlainOba pob in this.listAlwaysOn)
                        {
                            if (pob.NoRestartAfterCrash && (RunMode == InvocationType.AfterCrashStart))
                            {
                                if (CObaWfEtwLogging.Instance() != null)
                                {
                                    CObaWfEtwLogging.Instance().ObaInfo("ProcessAlwaysOnObas skip NoRestartAfterCrash:" + pob.AssemblyName);
                                }
                                this.ObaWillNotCallBack(false);
                                continue;
                            }

                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaInfo("ProcessAlwaysOnObas: oba:" + pob.AssemblyName + " : " + pob.ClassTypeName);
                            }
                            // Each always-on OBA gets its own worker, so they run alongside one
                            // another.
                            BackgroundWorker bw = new BackgroundWorker();
                            // RunWorkerAsync accepts a single argument, so the agent and the entry
                            // travel together in AlwaysOnObaParams.
                            AlwaysOnObaParams wpr = new AlwaysOnObaParams();
                            wpr.parent = this;
                            wpr.oba = pob;
                            bw.DoWork += new DoWorkEventHandler(this.aobw_DoWork);
                            bw.RunWorkerAsync(wpr);

                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaInfo("ProcessAlwaysOnObas: added:" + pob.AssemblyName + " : " + pob.ClassTypeName);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("Exception in ProcessAlwaysOnObas inner:" + e.ToString());
                        }
                    }
                    // The gate is released even when the loop threw, because the inner catch has
                    // already absorbed the exception.
                    if (gotObaresource)
                    {
                        this.ReleaseObaResource();
                    }
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("ProcessAlwaysOnObas: nothing to process");

                    }
                }
            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Exception in ProcessRunOnceObas:" + e.ToString());
                }
            }
        }
        /// <summary>
        /// Worker-thread body for one always-on entry, following the same load, instantiate, bind,
        /// count and invoke sequence as bwRunOnce_DoWork. Any failure before the counted section
        /// goes to the outer catch, which accounts for the entry with ObaWillNotCallBack(false).
        /// After a successful invoke, the worker is kept in listBwAlwaysOn until completion.
        /// </summary>
        private void aobw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            AlwaysOnObaParams wpr = e.Argument as AlwaysOnObaParams;
            try
            {
                Assembly assemb = Assembly.Load(wpr.oba.AssemblyName);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: loaded assembly " + wpr.oba.AssemblyName);
                }

                Type onbType = assemb.GetType(wpr.oba.ClassTypeName, true);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: got the type " + wpr.oba.ClassTypeName);
                }

                // A constructor failure has no dedicated catch here; it reaches the outer catch,
                // which still accounts for the entry.
                object obj = Activator.CreateInstance(onbType);
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: got the instance");
                }

                string emethodname = "Unknown";
                // wpr.parent and this are the same agent, because ProcessAlwaysOnObas passes
                // itself as parent.
                MethodInfo method = wpr.parent.GetMethodInfo(onbType, ref emethodname);
                if (method != null)
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: invoking the method " + emethodname + " in " + wpr.oba.ClassTypeName);
                    }

                    bool counted = false;
                    try
                    {
                        EventInfo ei = onbType.GetEvent("ObaCallBackEvent");
                        if (ei != null)
                        {
                            Type et = ei.EventHandlerType;

                            if (CObaWfEtwLogging.Instance() != null)
                            {
                                CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: getting event from agent " + ei.Name);
                            }

                            MethodInfo miHandler = typeof(ObaFrameworkAgent).GetMethod("ObaCallBackHandler");
                            Delegate d = Delegate.CreateDelegate(et, this, miHandler);
                            ei.AddEventHandler(obj, d);

                        }
                        // Counted before the invoke for the same reason as on the run-once path: a
                        // callback made during the entry method lowers a count that has already
                        // been raised.
                        obacountMutex.WaitOne();
                        obaCount++;
                        counted = true;
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: count value is  " + obaCount);
                        }
                        obacountMutex.ReleaseMutex();
                        method.Invoke(obj, null);
                        // Null when the run has already completed, for example when this OBA was
                        // the last one and called back from inside its entry method; then the
                        // worker is not kept.
                        if (this.listBwAlwaysOn != null)
                        {
                            this.listBwAlwaysOn.Add(bw);
                        }
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: invoked the method " + wpr.oba.ClassTypeName);
                        }

                    }
                    catch (Exception mexc)
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: exception invoking the method " + wpr.oba.ClassTypeName + ":" + mexc.ToString());
                        }
                        // counted tells ObaWillNotCallBack whether the increment above already
                        // happened, so the entry is balanced exactly once.
                        this.ObaWillNotCallBack(counted);
                    }
                    method = null;
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("aobw_DoWork: did not method " + emethodname + " to call in " + wpr.oba.ClassTypeName);
                    }
                    this.ObaWillNotCallBack(false);
                }
                obj = null;
                assemb = null;

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

            }
            catch (Exception ex)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Exception in aobw_DoWork:" + ex.ToString());
                }
                // Covers load, type and constructor failures, none of which reached the count.
                this.ObaWillNotCallBack(false);
            }
        }
        /// <summary>
        /// Target of every OBA's ObaCallBackEvent and of ObaWillNotCallBack; it runs on whichever
        /// thread raises the event. Example with two entries: totalobainit is 2; the first OBA is
        /// invoked (obaCount 1) and calls back (0, total 1), not done; the second is invoked (1)
        /// and calls back (0, 0), done. Requiring both at zero keeps an early callback from
        /// completing the run while other entries have not yet started.
        /// </summary>
        public void ObaCallBackHandler(object sender, EventArgs e)
        {
            //
            // called from the OBA when it has done the work and is ready to release itself 
            //
            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("ObaCallBackHandler is called : " + obaCount);
            }

            obacountMutex.WaitOne();
            // Each callback lowers both counters by one under the mutex, and reads them there, so
            // that only the callback that brings both to zero completes.
            obaCount--;
            totalobainit--;
            // Computed before the mutex is released, so two concurrent callbacks cannot both see
            // zero.
            bool done = obaCount == 0 && totalobainit == 0;
            obacountMutex.ReleaseMutex();

            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("sender is: " + sender.ToString() + " eventargs "+e.ToString());
            }
            
            if (done)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent: work is done calling NotifyComplete");

                }
                // Runs once per run, on the thread of the final callback; the kept always-on
                // workers are dropped before completion.
                this.listBwAlwaysOn.Clear();
                this.listBwAlwaysOn = null;
                // Called on the base class, so it is the same NotifyComplete the lifecycle
                // overrides use for immediate completion.
                base.NotifyComplete();
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ObaFrameworkAgent:    System.Environment.CurrentManagedThreadId.ToString() : " + System.Environment.CurrentManagedThreadId.ToString());

                }

            }
        }

        /// <summary>
        /// Stands for the callback of a counted OBA that will not call back: skipped after a crash,
        /// not created, without its entry method, or failed in its invoke. counted tells whether
        /// obaCount was raised for it; if not, it is raised here for ObaCallBackHandler to lower.
        /// </summary>
        public void ObaWillNotCallBack(bool counted)
        {
            if (!counted)
            {
                obacountMutex.WaitOne();
                obaCount++;
                obacountMutex.ReleaseMutex();
            }
            // When counted is false, the net effect is zero on obaCount and minus one on
            // totalobainit: with obaCount 2, it goes 2 to 3 here, then back to 2 in the handler.
            this.ObaCallBackHandler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Calls ProcessImmediately on a new ScheduledObaWorker for each network-triggered entry,
        /// with no NoRestartAfterCrash skip. It runs again each time NetworkAvailabilityChanged
        /// sees a new connection, every time with new workers for the same entries. An exception
        /// ends the loop and is only logged.
        /// </summary>
        private void DoProcessNetworkTriggeredObas()
        {
            try
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("DoProcessNetworkTriggeredObas");
                }
                if (this.listNetTriggered.Count > 0)
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("DoProcessNetworkTriggeredObas: list > 0");
                    }
                    foreach (ScheduledOba sob in this.listNetTriggered)
                    {
                        ScheduledObaWorker obw = new ScheduledObaWorker(sob, this);
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("DoProcessNetworkTriggeredObas: start processing:" + sob.ClassTypeName + " of " + sob.AssemblyName);
                        }
                        obw.ProcessImmediately();
                    }

                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null)
                    {
                        CObaWfEtwLogging.Instance().ObaInfo("DoProcessNetworkTriggeredObas: nothing to process");

                    }
                }
            }
            catch (Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("Exception in DoProcessNetworkTriggeredObas:" + e.ToString());
                }
            }
        }

        /// <summary>
        /// Subscribes to network changes only when there are network-triggered entries. It runs
        /// them at once if a network is usable now, meaning available with cellular data or Wi-Fi
        /// enabled. Subscribing before the check means a connection that comes up right afterwards
        /// is still reported. If no network is usable now, m_networkAvailable stays false, so the
        /// first connect event starts the entries.
        /// </summary>
        private void ProcessNetworkTriggeredObas()
        {
            if (this.listNetTriggered.Count > 0)
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ProcessNetworkTriggeredObas: starting to monitor network changes");
                }
                DeviceNetworkInformation.NetworkAvailabilityChanged +=
                    new EventHandler<Microsoft.Phone.Net.NetworkInformation.NetworkNotificationEventArgs>(NetworkAvailabilityChanged);
                // Usable means IsNetworkAvailable plus at least one of cellular data or Wi-Fi
                // enabled; the same rule is applied in NetworkAvailabilityChanged.
                if (DeviceNetworkInformation.IsNetworkAvailable &&
                    (DeviceNetworkInformation.IsCellularDataEnabled ||
                    DeviceNetworkInformation.IsWiFiEnabled))
                {
                    // Local tracking flag.
                    m_networkAvailable = true;
                    this.DoProcessNetworkTriggeredObas();
                }
            }
            else
            {
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ProcessNetworkTriggeredObas: nothing to process");

                }
            }

        }

        /// <summary>
        /// Starts network-triggered OBAs on a connect event when the device reports a network,
        /// cellular data or Wi-Fi is enabled, and they have not been started for the current
        /// connection. Only a report of no network at all clears m_networkAvailable. Example: Wi-Fi
        /// and cellular are both up and the flag is true; Wi-Fi drops while cellular stays, so the
        /// network is still available and the flag stays true, and a later Wi-Fi reconnect starts
        /// nothing.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, Microsoft.Phone.Net.NetworkInformation.NetworkNotificationEventArgs e)
        {
            bool networkAvailable = false;
            string message = string.Empty;
            // Only InterfaceConnected counts as a new connection; characteristic updates,
            // disconnects and unknown kinds just log.
            switch (e.NotificationType)
            {
                case Microsoft.Phone.Net.NetworkInformation.NetworkNotificationType.CharacteristicUpdate:
                    message = "Characteristics changed for ";
                    break;
                case Microsoft.Phone.Net.NetworkInformation.NetworkNotificationType.InterfaceConnected:
                    message = "Connected to ";
                    networkAvailable = true;
                    break;
                case Microsoft.Phone.Net.NetworkInformation.NetworkNotificationType.InterfaceDisconnected:
                    message = "Disconnected from ";
                    break;
                default:
                    message = "Unknown change with ";
                    break;

            }
            // The placeholders are: current time, kind of change, interface name and interface
            // type.
            string eventInfo = " {0} {1} {2} ({3})";

            string eventMessage = string.Format(eventInfo,
                DateTime.Now.ToString(),
                message,
                e.NetworkInterface.InterfaceName,
                e.NetworkInterface.InterfaceType.ToString());

            if (CObaWfEtwLogging.Instance() != null)
            {
                CObaWfEtwLogging.Instance().ObaInfo("NetworkAvailabilityChanged: " + eventMessage);
            }
            if (DeviceNetworkInformation.IsNetworkAvailable)
            {
                // The flag test is what stops a second interface connecting from starting the
                // entries again while one is already up.
                if (networkAvailable == true
                    && m_networkAvailable == false)
                {
                    if (DeviceNetworkInformation.IsWiFiEnabled)
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("ProcessNetworkTriggeredObas: we have WiFi");
                        }
                    }
                    if (DeviceNetworkInformation.IsCellularDataEnabled)
                    {
                        if (CObaWfEtwLogging.Instance() != null)
                        {
                            CObaWfEtwLogging.Instance().ObaInfo("ProcessNetworkTriggeredObas: we have Cellular Data");
                        }
                    }
                    // The two checks above only log; this one decides, using the same usability
                    // rule as ProcessNetworkTriggeredObas.
                    if (DeviceNetworkInformation.IsWiFiEnabled || DeviceNetworkInformation.IsCellularDataEnabled)
                    {

                        // Local tracking flag.
                        m_networkAvailable = true;

                        this.DoProcessNetworkTriggeredObas();
                    }
                }
            }
            else
            {
                // Clearing the flag here is what lets the next connect event start the
                // network-triggered OBAs again.
                m_networkAvailable = false;
                if (CObaWfEtwLogging.Instance() != null)
                {
                    CObaWfEtwLogging.Instance().ObaInfo("ProcessNetworkTriggeredObas: No network available");
                }
            }
        }
    }
}
