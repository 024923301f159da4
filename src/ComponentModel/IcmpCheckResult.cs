/*
 * Carries one ICMP check outcome: server resource id, fixed start time and an optional measured
 * value.
 */
namespace Aggregator.Agent.Core.ComponentModel
{
    using System;

    public sealed class IcmpCheckResult
    {
        public long ServerResourceId { get; set; }
        public DateTime StartTime { get; }

        public float? Result { get; set; }

        public IcmpCheckResult(DateTime timestamp) {
            this.StartTime = timestamp;
        }
    }
}
