/*
 * Formats DateTime values as the short date plus a time of day down to microseconds, for example
 * "14:03:07.123456"; the date part follows the current culture.
 */
using System;

namespace Aggregator.Agent.Core.Extensions
{
    public static class DateTimeExtensions
    {
        const String detailedTimeFormat = "HH:mm:ss.ffffff";

        public static String Detailed(this DateTime dt)
        {
            return String.Format("{0} {1}", dt.ToShortDateString(), dt.DetailedTime());
        }
        public static String DetailedTime(this DateTime dt)
        {
            return dt.ToString(detailedTimeFormat);
        }
    }
}
