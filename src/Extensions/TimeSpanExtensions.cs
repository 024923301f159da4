/*
 * Formats a TimeSpan in seconds, rounded to two decimals, for example "(0.5s)".
 */
using System;
using Aggregator.Agent.Core.Extensions;

namespace Aggregator.Agent.Core.Extensions
{
    public static class TimeSpanExtensions
    {
        public static string FormatElapsed(this TimeSpan ts)
        {
            return String.Format("({0}s)", Math.Round(ts.TotalSeconds, 2));
        }
    }
}
