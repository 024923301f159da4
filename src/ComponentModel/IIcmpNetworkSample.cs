namespace Aggregator.Agent.Core.ComponentModel
{
    using System;

    /// <summary>
    /// One ping sample: success flag, round-trip time and timestamp.
    /// </summary>
    public interface IIcmpNetworkSample
    {
        bool Success { get; }
        float Rtt { get; }
        DateTime Timestamp { get; }
    }
}
