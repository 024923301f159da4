namespace Aggregator.Agent.Core.ComponentModel
{
    using System.Collections.Generic;

    /// <summary>
    /// ICMP check service: set up from schedules, apply schedule updates, collect at a given time,
    /// return results.
    /// </summary>
    public interface IIcmpNetworkService
    {
        int Collect(System.DateTime collectionTime);
        void Initialize(List<IcmpNetworkCheckSchedule> schedules);
        void Process(IcmpNetworkScheduleUpdate scheduleUpdates);
        List<IcmpCheckResult> GetResults();
    }
}
