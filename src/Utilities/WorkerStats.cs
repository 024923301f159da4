using System;
using System.Collections.Generic;
using System.Globalization;

namespace Aggregator.Agent.Core.Utilities
{
    public class WorkerStats : IDisposable
    {
        /// <summary>
        /// Collection of observed time periods between events (not logs, events)
        /// </summary>
        public readonly List<double> Times = new List<double>();
        /// <summary>
        /// Count of worker threads
        /// </summary>
        public readonly List<int> Count = new List<int>();
        /// <summary>
        /// Counter of the periods between the events (in ticks)
        /// </summary>
        public readonly List<long> Periods= new List<long>();
        /// <summary>
        /// Number of failures
        /// </summary>
        public int Failures;

        /// <summary>
        /// Used to  keep track of the periods between entries
        /// </summary>
        DateTime? lastEventUtc;

        /// <summary>
        /// Clears repository. 
        /// </summary>
        public void Dispose()
        {
            Times.Clear();
            Count.Clear();
            Periods.Clear();
        }

        /// <summary>
        /// Tracks series of entries into and calculates the periods between each entry and the next
        /// </summary>
        /// <param name="line"></param>
        internal void InhalePeriod(string line)
        {
            var time = AgentLogUtilities.GetLineTime(line);

            if (!time.HasValue)
            {
                Console.WriteLine("Unable to find timestamp on line {0}", line);
                return;
            }

            if (!lastEventUtc.HasValue)
            {
                lastEventUtc = time.Value;
                return;
            }

            // there is last event and there is a new one
            var period = time.Value.Subtract(lastEventUtc.Value);
            Periods.Add(period.Ticks);

            // update last event
            lastEventUtc = time;
        }

        /// <summary>
        /// Collects elapsed time from the line
        /// </summary>
        /// <param name="line"></param>
        internal void CollectWorkerTime(string line)
        {
            var eventTime = GetElapsedTime(line);

            if (eventTime.HasValue)
            {
                Times.Add(eventTime.Value);
                return;
            }

            Console.WriteLine("Unable to parse line '{0}'", line);
        }

        /// <summary>
        /// Retrieves elapsed time fro a given line. 
        /// PING:5,625705,(42,0 ms),FIN,Commit
        /// PING:35,625445,(714,0 ms),OK,Log upload time: 2/16/2016 06:11:27 - 2/16/2016 06:11:27
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        double? GetElapsedTime(string line)
        {
            double? result = null;

            // start char is ( and end one is )

            var start = line.IndexOf('(');

            if (-1 == start)
            {
                return result;
            }

            var end = line.IndexOf(')');

            if (-1 == end)
            {
                return result;
            }

            // remove units of ms
            double time;

            if (Double.TryParse(line.Substring(start + 1, end - start - 3).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out time))
            {
                result = time;
            }

            return result;
        }

    }
}
