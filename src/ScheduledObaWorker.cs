/*
 * Runs a scheduled entry by loading its assembly through reflection, creating an instance of its
 * type and invoking a method that the agent resolves, starting from the name OnBoot.
 * StartProcessing must be called once after construction. It starts a Timer that fires
 * RunScheduledOba after Due seconds and then every Period seconds, and it starts a registry
 * observer whose change event runs the same routine. ProcessImmediately runs it on the caller's
 * thread. Each run first checks an optional registry condition and then holds the agent's resource
 * while the method runs.
 */
using ObaFrameworkPRT;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace obaframework
{
    /// <summary>
    /// Pairs a PlainOba entry with the agent that hosts it.
    /// </summary>
    public class AlwaysOnObaParams
    {

        public PlainOba oba
        {
            get;
            set;
        }
        public ObaFrameworkAgent parent
        {
            get;
            set;
        }
    }
    
    public class ScheduledObaWorker
    {
        public ScheduledOba theSoba;

        /// <summary>
        /// Links the worker and its settings in both directions; nothing runs until StartProcessing
        /// is called.
        /// </summary>
        public ScheduledObaWorker(ScheduledOba soba, ObaFrameworkAgent parent)
        {
            soba.theWorker = this;
            theSoba = soba;
            ParentAgent = parent;
        }

        public void StartProcessing()
        {
            // Converts seconds to milliseconds, so a Due of 30 becomes 30000. Only positive values
            // are scaled, so 0 (fire at once) and -1 (Timeout.Infinite, never fire) keep their
            // Timer meaning, and a Period of 0 or -1 makes the timer fire only once.
            int due = theSoba.Due;
            if (due > 0) due *= 1000;
            int period = theSoba.Period;
            if (period > 0) period *= 1000;
            if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("ScheduledObaWorker: StartProcessing: d:" + due + " p:" + period);
            // The timer is stored on the settings object so that a live reference keeps it from
            // being collected; the worker itself is passed as the callback state.
            theSoba.theTimer = new Timer(RunScheduledOba, this, due, period);

            /* Setup the registry observer. 
             * Once we know when to run the application, setup the 
             * callback mechanism.
             */
            theSoba.registryobserver = new ObaFrameworkConfiguration();
            // The handler is subscribed before the observer starts, so a change reported right
            // after the start is not missed.
            theSoba.registryobserver.RegistryChanged += ofwkc_RegistryChanged;
            uint rc;
            // Each entry watches its own key, named after ClassTypeName under a fixed base path.
            String regPath = "Software\\OEM\\Nokia\\ObaFwk\\" + theSoba.ClassTypeName;
            rc = theSoba.registryobserver.StartRegistryObserver(
                regPath);
            if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("ScheduledObaWorker: registry trigger: " + regPath + " rc:" + rc);
        }

        /// <summary>
        /// Runs the entry synchronously on the thread that raises the event, not on a timer thread;
        /// the registry condition check still decides whether the entry proceeds.
        /// </summary>
        private void ofwkc_RegistryChanged(object sender, object value)
        {
            if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("ScheduledObaWorker: registry triggered to run: " + theSoba.ClassTypeName);
            RunScheduledOba(this);
        }

        public void ProcessImmediately()
        {
            RunScheduledOba(this);
        }


        public ObaFrameworkAgent ParentAgent
        {
            get;
            set;
        }

        /// <summary>
        /// This is the shared callback for the timer, the registry event and ProcessImmediately,
        /// and stateInfo must be the worker. If the outer body throws, the exception is logged, the
        /// resource is released if it is held, and the agent is told that no callback will come.
        /// </summary>
        private static void RunScheduledOba(Object stateInfo)
        {
            Boolean obaResourceAquired = false;
            ScheduledObaWorker ctl = stateInfo as ScheduledObaWorker;
            try
            {
                Boolean IsValid = false;
                // Only the first non-null condition is tested, in the order IsTrue, IsFalse,
                // KeyDoesNotExist, ValueDoesNotExist; any others set alongside it are ignored.
                // With no condition set, the entry always runs.
                if (ctl.theSoba.scheduleIfRegistryValueIsFalse != null ||
                    ctl.theSoba.scheduleIfRegistryValueIsTrue != null ||
                    ctl.theSoba.scheduleIfRegKeyDoesNotExist != null ||
                    ctl.theSoba.scheduleIfRegValueDoesNotExist != null
                    )
                {
                    if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaError("Checking to schedule " + ctl.theSoba.ClassTypeName + " of " + ctl.theSoba.AssemblyName);
                    if (ctl.theSoba.scheduleIfRegistryValueIsTrue != null)
                    {
                        String regKey = ctl.theSoba.scheduleIfRegistryValueIsTrue.RegistryKey;
                        String regValue = ctl.theSoba.scheduleIfRegistryValueIsTrue.RegistryValue;
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to schedule: reg key is true:" + regKey + ":value:" + regValue);
                        IsValid = ObaFrameworkConfiguration.ValueIsTrue(regKey, regValue);
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to schedule: reg key is true:" + regKey + ":value:" + regValue + ":" + IsValid);
                    }
                    else if (ctl.theSoba.scheduleIfRegistryValueIsFalse != null)
                    {
                        String regKey = ctl.theSoba.scheduleIfRegistryValueIsFalse.RegistryKey;
                        String regValue = ctl.theSoba.scheduleIfRegistryValueIsFalse.RegistryValue;
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to schedule: reg key is false:" + regKey + ":value:" + regValue);
                        IsValid = ObaFrameworkConfiguration.ValueIsFalse(regKey, regValue);
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to schedule: reg key is false:" + regKey + ":value:" + regValue + ":" + IsValid);
                    }
                    else if (ctl.theSoba.scheduleIfRegKeyDoesNotExist != null)
                    {
                        String regKey = ctl.theSoba.scheduleIfRegKeyDoesNotExist.RegistryKey;
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to schedule: reg key does not exist:" + regKey);
                        // The entry runs only when the subkey is absent: a false from SubkeyExists
                        // gives an IsValid of true.
                        IsValid = ObaFrameworkConfiguration.SubkeyExists(regKey) == false;
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to schedule: reg key does not exist:" + regKey + ":" + IsValid);

                    }
                    else if (ctl.theSoba.scheduleIfRegValueDoesNotExist != null)
                    {
                        String regKey = ctl.theSoba.scheduleIfRegValueDoesNotExist.RegistryKey;
                        String regValue = ctl.theSoba.scheduleIfRegValueDoesNotExist.RegistryValue;
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to schedule: reg value does not exist:" + regKey + ":value:" + regValue);
                        IsValid = ObaFrameworkConfiguration.ValueDoesNotExist(regKey, regValue);
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("Checking if valid to schedule: reg key value not exist:" + regKey + ":value:" + regValue + ":" + IsValid);
                    }
                }
                else
                {
                    IsValid = true;
                }
                if (IsValid)
                {
                    if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba: start the wait");
                    // The resource is acquired before loading, and the flag records whether a
                    // release is owed, both below and in the outer catch.
                    obaResourceAquired = ctl.ParentAgent.WaitForObaResource();
                    Assembly assemblyInfo = Assembly.Load(ctl.theSoba.AssemblyName);
                    if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba loaded assembly " + ctl.theSoba.AssemblyName);
                    // With throwOnError set to true, a missing type throws and the outer catch
                    // handles it; CreateInstance then needs a public parameterless constructor.
                    Type classType = assemblyInfo.GetType(ctl.theSoba.ClassTypeName, true);
                    if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba got the type " + ctl.theSoba.ClassTypeName);
                    Object classInstance = Activator.CreateInstance(classType);
                    if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba got the instance");
                    String methodName = "OnBoot";
                    // The agent may change methodName through ref, so the later log lines show the
                    // name it actually resolved.
                    MethodInfo methodInfo = ctl.ParentAgent.GetMethodInfo(classType, ref methodName);
                    if (methodInfo != null)                             
                    {
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba got the method " + methodName + " of " + ctl.theSoba.AssemblyName);
                        Boolean counted = false;
                        try
                        {
                            // If the class exposes ObaCallBackEvent, the agent's
                            // ObaCallBackHandler is attached to it through a delegate of the
                            // event's own handler type. A signature mismatch throws inside this
                            // try and is handled like a failed invoke.
                            EventInfo _event = classType.GetEvent("ObaCallBackEvent");
                            if (_event != null)
                            {
                                Type eventHandlerTypedef = _event.EventHandlerType;
                                if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba : getting event from agent " + _event.Name);
                                MethodInfo hookMethodInfo = typeof(ObaFrameworkAgent).GetMethod("ObaCallBackHandler");
                                Delegate dd = Delegate.CreateDelegate(eventHandlerTypedef, ctl.ParentAgent, hookMethodInfo);
                                _event.AddEventHandler(classInstance, dd);
                            }

                            // The result is passed to ObaWillNotCallBack on failure, so the agent
                            // learns whether this run was counted.
                            counted = ctl.ParentAgent.waitForObaCountResource();
                            if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba : just before invoke method is called.");
                            // The method is invoked with no arguments; an exception it throws
                            // arrives wrapped in a TargetInvocationException and is caught below.
                            methodInfo.Invoke(classInstance, null);
                        }
                        catch (System.Exception e)
                        {
                            if (CObaWfEtwLogging.Instance() != null)
                                CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba : exception in method" + methodName + " of " + ctl.theSoba.AssemblyName + ":" + e.ToString());
                            ctl.ParentAgent.ObaWillNotCallBack(counted);
                        }
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba invoked the method; release the OBA");
                        methodInfo = null; 
                    }
                    else
                    {
                        if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaError("RunScheduledOba did not get the method " + methodName + " of " + ctl.theSoba.AssemblyName);
                        // There is no method to run, so the agent is told at once that no callback
                        // will come, with nothing counted.
                        ctl.ParentAgent.ObaWillNotCallBack(false);
                    }

                    
                    classInstance = null;
                    assemblyInfo = null;
                    if (obaResourceAquired)
                    {
                        ctl.ParentAgent.ReleaseObaResource();
                        // Clearing the flag keeps the outer catch from releasing the resource a
                        // second time if a later step throws.
                        obaResourceAquired = false;
                    }

                    // The second collection reclaims the objects whose finalizers ran after the
                    // first collection.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                else
                {
                    if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaError("No need to run the " + ctl.theSoba.ClassTypeName + " of " + ctl.theSoba.AssemblyName);
                }
            }
            catch (System.Exception e)
            {
                if (CObaWfEtwLogging.Instance() != null) CObaWfEtwLogging.Instance().ObaInfo("RunScheduledOba exception:" + e.ToString());
                // This flag is already false if the normal path released the resource before the
                // exception.
                if (obaResourceAquired) ctl.ParentAgent.ReleaseObaResource();
                ctl.ParentAgent.ObaWillNotCallBack(false);
            }
        }
    }

    // Enumeration describes what kind of run we are doing
    public enum InvocationType
    {
        /// <summary>
        /// The values are set explicitly, so numbers stored or compared elsewhere stay the same if
        /// the members are reordered.
        /// </summary>
        NormalStart=1,
        AfterCrashStart=2,
        AfterUpdateStart=3,
        Testing=10,
    }   
}
