using System;

namespace ObaExample
{
    /// <summary>
    /// A sample OBA, written as a phone component would be: each entry point says that it ran and
    /// then reports completion through ObaCallBackEvent.
    /// </summary>
    public class SampleOba
    {
        public event EventHandler ObaCallBackEvent;

        public void ObaFwkOnBoot()
        {
            this.Run("ObaFwkOnBoot");
        }

        public void ObaFwkOnRestartAfterUnexpectedTermination()
        {
            this.Run("ObaFwkOnRestartAfterUnexpectedTermination");
        }

        public void ObaFwkOnRestartAfterUpdate()
        {
            this.Run("ObaFwkOnRestartAfterUpdate");
        }

        public string Name()
        {
            return "Sample OBA";
        }

        public string Version()
        {
            return "1.0";
        }

        private void Run(string entry)
        {
            Console.WriteLine("SampleOba: " + entry);
            if (this.ObaCallBackEvent != null)
            {
                this.ObaCallBackEvent(this, EventArgs.Empty);
            }
        }
    }
}
