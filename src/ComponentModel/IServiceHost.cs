namespace Aggregator.Agent.Core.ComponentModel
{
    /// <summary>
    /// Start and Shutdown pair, implemented by background hosts such as BasicServiceHost.
    /// </summary>
    public interface IServiceHost
    {
        void Start();
        void Shutdown();
    }
}
