namespace Aggregator.Agent.Core.ComponentModel
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A service host that also checks monitor schedules to a string, lists component versions and
    /// handles updates.
    /// </summary>
    public interface IPythonBridge : IServiceHost
    {
        string Check(IEnumerable<MonitorSchedule> schedules);
        IEnumerable<Tuple<string, Version>> Components { get; }
        void CheckForUpdate();
        void Update();
    }
}
