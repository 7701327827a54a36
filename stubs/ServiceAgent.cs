// Stand-in for the phone platform's Microsoft.Phone.DeviceManufacturers.ServiceAgent. On the phone
// the operating system calls the entry points; here Boot, RestartAfterUnexpectedTermination and
// RestartAfterUpdate play the system's part, and WaitForNotifyComplete tells whether the agent
// reported completion.
using System.Threading;

namespace Microsoft.Phone.DeviceManufacturers
{
    public abstract class ServiceAgent
    {
        private readonly ManualResetEvent completed = new ManualResetEvent(false);

        protected virtual void OnBoot()
        {
        }

        protected virtual void OnRestartAfterUnexpectedTermination()
        {
        }

        protected virtual void OnRestartAfterUpdate()
        {
        }

        protected void NotifyComplete()
        {
            this.completed.Set();
        }

        public void Boot()
        {
            this.OnBoot();
        }

        public void RestartAfterUnexpectedTermination()
        {
            this.OnRestartAfterUnexpectedTermination();
        }

        public void RestartAfterUpdate()
        {
            this.OnRestartAfterUpdate();
        }

        public bool WaitForNotifyComplete(int millisecondsTimeout)
        {
            return this.completed.WaitOne(millisecondsTimeout);
        }
    }
}
