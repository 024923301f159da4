/*
 * Formats a stopwatch's elapsed time in seconds, rounded to two decimals, for example "(1.24s)".
 */
using System;
using System.Diagnostics;
using Aggregator.Agent.Core.Extensions;

namespace Aggregator.Agent.Core.Extensions
{
    public static class StopwatchExtensions
    {
        public static String FormatElapsed(this Stopwatch sw)
        {
            return string.Format("({0}s)", Math.Round(sw.Elapsed.TotalSeconds,2));
        }
    }
}
