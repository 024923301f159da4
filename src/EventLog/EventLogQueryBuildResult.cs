/*
 * Carries the outcome of building a query cache: how long the build took, how many queries it
 * produced, and the error messages it collected. Only code in the same assembly can create it or
 * set the timing and count, and ToString formats these two values for logging.
 */
using System;
using System.Collections.Generic;

namespace Aggregator.Agent.Core.EventLog
{
    public sealed class EventLogQueryBuildResult
    {
        public override string ToString()
        {
            return String.Format("Query cache: total items {0} (execution time {1}ms)", QueryCount, ExecutionTime.TotalMilliseconds);
        }

        internal EventLogQueryBuildResult()
        {
            // The error list is created here and has a private setter, so callers can add to it
            // but it is never null.
            BuildErrors = new List<String>();
        }

        public TimeSpan ExecutionTime
        {
            get;
            internal set;
        }
        public int QueryCount
        {
            get;
            internal set;
        }

        public List<String> BuildErrors
        {
            get;
            private set;
        }
    }
}
