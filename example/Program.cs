/*
 * Runs one agent action chosen by the first command-line argument and turns the outcome into the
 * exit code: 0 when the action finished or NotifyComplete arrived, 1 when the wait timed out, and
 * 2 for an absent or unknown action. Boot, crash, update and test methods 1 to 3 are followed by a
 * bounded wait for completion, while versions, validate and other test numbers print their result
 * and return at once.
 */
using obaframework;
using System;
using System.Collections.Generic;

namespace ObaExample
{
    /// <summary>
    /// Plays the phone system's part: creates the agent, calls the entry point that the first
    /// argument names and waits for NotifyComplete.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 60000 ms is a one-minute wait; the timeout message divides by 1000 and so prints "60 s".
        /// </summary>
        private const int CompletionTimeoutMilliseconds = 60000;

        public static int Main(string[] args)
        {
            ObaFrameworkAgent agent = new ObaFrameworkAgent();
            // With no arguments the switch gets the empty string, which no case matches, so the
            // usage line is printed instead of reading past the array.
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "boot":
                    agent.Boot();
                    return WaitForCompletion(agent);
                case "crash":
                    agent.RestartAfterUnexpectedTermination();
                    return WaitForCompletion(agent);
                case "update":
                    agent.RestartAfterUpdate();
                    return WaitForCompletion(agent);
                case "versions":
                    Console.WriteLine(ObaFrameworkAgent.Name() + " " + ObaFrameworkAgent.Version());
                    foreach (KeyValuePair<string, string> nameAndVersion in agent.ObaVersions())
                    {
                        Console.WriteLine(nameAndVersion.Key + " " + nameAndVersion.Value);
                    }
                    return 0;
                case "validate":
                    Console.WriteLine("ValidateTest: " + agent.ValidateTest(0));
                    return 0;
                case "test":
                    int testmethod = int.Parse(args[1]);
                    Console.WriteLine("Test(" + testmethod + "): " + agent.Test(testmethod));
                    // Only test numbers 1 through 3 wait for completion: for example, "test 2" can
                    // wait up to a minute, while "test 4" returns 0 right after printing.
                    return testmethod >= 1 && testmethod <= 3 ? WaitForCompletion(agent) : 0;
                default:
                    Console.Error.WriteLine("usage: ObaExample.exe boot|crash|update|versions|validate|test N");
                    return 2;
            }
        }

        private static int WaitForCompletion(ObaFrameworkAgent agent)
        {
            if (agent.WaitForNotifyComplete(CompletionTimeoutMilliseconds))
            {
                Console.WriteLine("NotifyComplete came");
                return 0;
            }
            Console.WriteLine("NotifyComplete did not come within " + CompletionTimeoutMilliseconds / 1000 + " s");
            return 1;
        }
    }
}
