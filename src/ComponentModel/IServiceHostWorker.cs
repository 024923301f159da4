namespace Aggregator.Agent.Core.ComponentModel
{
    /// <summary>
    /// Repeated work unit: Execute returns false to stop, and SleepTime gives the period in
    /// milliseconds.
    /// </summary>
    public interface IServiceHostWorker
    {
        bool Execute();
        int SleepTime { get; }
    }
}
