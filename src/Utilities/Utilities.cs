/*
 * Runs a command line through cmd /c and returns without waiting for it to finish.
 */
using System.Diagnostics;


namespace Aggregator.Agent.Core.Utilities
{
    public class Utilities
    {
        public static void ExecuteCommand(string command)
        {
            Process.Start(new ProcessStartInfo("cmd", $"/c {command}"))?.Dispose();
        }
    }
}
