/*
 * Reports a counted event-log query: elapsed time, matching record total and error text.
 */
namespace Aggregator.Agent.Core.EventLog
{
    using System;

    public sealed class EventLogQueryResult
    {
        public TimeSpan ExecutionTime { get; internal set; }
        public int Count { get; internal set; }
        public string Error { get; internal set; }
    }
}
