namespace Aggregator.Agent.Core.ComponentModel
{
    /// <summary>
    /// A command named by a string, run with an optional payload and returning text.
    /// </summary>
    public interface IIpcCommand
    {
        string Command { get; }
        string Execute(string payload = null);
    }
}
