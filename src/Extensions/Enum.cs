/*
 * Parses a string into enum type T case-insensitively, so "warning" matches a Warning member. Any
 * failure, including a T that is not an enum or an unknown name, returns the default value.
 */
using System;

namespace Aggregator.Agent.Core.Extensions
{
    public static class Enum<T>
    {
        public static T ParseIgnoringCase(String value, T defaultValue)
        {
            var retVal = defaultValue;
            try
            {
                retVal = (T)System.Enum.Parse(typeof(T), value, true);
            }
            catch
            {
                retVal = defaultValue;
            }
            return retVal;
        }
    }
}
