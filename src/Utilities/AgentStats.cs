/*
 * Holds the figures that AgentLogScraper gathers: separate WorkerStats for collections and syncs,
 * the agent start times, and the time range of the logs. It prints them to the console. Dump
 * compares the counts found with counts expected from the log span, assuming one collection per
 * minute and one sync every 45 seconds.
 */
using Aggregator.Agent.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aggregator.Agent.Core.Utilities
{
    public sealed class AgentStats : IDisposable
    {
        public DateTime? FirstLogTime { get; internal set; }
        public DateTime? LastLogTime { get; internal set; }

        /// <summary>
        /// Each "Start Branenor" line found in the logs counts as one restart.
        /// </summary>
        public int Restarts
        {
            get
            {
                return Reboots.Count;
            }
        }

        public readonly WorkerStats Collections = new WorkerStats();
        public readonly WorkerStats Sync = new WorkerStats();
        internal readonly List<DateTime> Reboots = new List<DateTime>();

        public void Dump()
        {
            Console.WriteLine("-- Agent stats dump --");
            Console.WriteLine(" Reboot count: {0}", Restarts);
            if (LastLogTime.HasValue && FirstLogTime.HasValue)
            {
                var diff = (LastLogTime.Value - FirstLogTime.Value);
                // For example, a two-hour span expects 120 collections and 7200 / 45 = 160 syncs.
                Console.WriteLine(" Expected {0} collections; found {1}", (int)diff.TotalMinutes, Collections.Periods.Count);
                Console.WriteLine(" Expected {0} syncs; found {1}", (int)diff.TotalSeconds / 45, Sync.Periods.Count);

            }
            
            Console.WriteLine(" -- Collection info --");
            if (Collections.Times.Any())
            {
                Console.WriteLine("  Avg collection time = {0}ms", Collections.Times.Average());
            }
            if (Collections.Count.Any())
            {
                Console.WriteLine("  Avg collection count = {0:N2}", Collections.Count.Average());
            }

            // TimeSpan(long) treats the averaged period as ticks.
            if (Collections.Periods.Any())
            {
                long avgPeriod = (long)Collections.Periods.Average();
                var avgTimeSpan = new TimeSpan(avgPeriod);
                Console.WriteLine("  Avg collection period = {0}", avgTimeSpan);
            }
            if (Collections.Failures > 0)
            {
                Console.WriteLine("  !! {0} collections failed !!", Collections.Failures);
            }
            
            Console.WriteLine(" -- Sync info --");
            if (Sync.Times.Any())
            {
                Console.WriteLine("  Avg sync time = {0}ms", Sync.Times.Average());
            }

            if (Sync.Periods.Any())
            {
                long avgPeriod = (long)Sync.Periods.Average();
                var avgTimeSpan = new TimeSpan(avgPeriod);
                Console.WriteLine("  Avg sync period = {0}", avgTimeSpan);
            }
            if (Sync.Failures > 0)
            {
                Console.WriteLine("  !! {0} sync failures reported !!", Sync.Failures);
            }
        }

        /// <summary>
        /// Disposes both WorkerStats instances.
        /// </summary>
        public void Dispose()
        {
            Collections.Dispose();
            Sync.Dispose();
        }
    }
}
