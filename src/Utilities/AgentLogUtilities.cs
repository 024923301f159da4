/*
 * Reads the time at the start of an agent log line, returning null when the line has no closing
 * bracket or the bracketed text does not parse.
 */
using System;

namespace Aggregator.Agent.Core.Utilities
{
    internal static class AgentLogUtilities
    {
        /// <summary>
        /// Returns timestamp from the line
        /// </summary>
        internal static DateTime? GetLineTime(string line)
        {
            DateTime? result = null;

            // timestanp is  [13:01:43,587],agent.log:856,"
            var start = line.IndexOf(']');

            if (-1 == start)
            {
                return result;
            }

            DateTime time;

            // The opening bracket is skipped and the comma becomes a dot, so [13:01:43,587] parses
            // as 13:01:43.587.
            if (DateTime.TryParse(line.Substring(1, start - 1).Replace(',', '.'), out time))
            {
                result = time;
            }

            return result;
        }
    }
}
