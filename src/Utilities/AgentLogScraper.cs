/*
 * Builds AgentStats by reading agent log files line by line and matching fixed phrases that mark
 * collections, syncs, failures and agent starts. Scrape sorts the matching files by name in
 * descending order, longer names first, and passes each one to GetCollectionAverages, which adds
 * to a single shared AgentStats. AddLogTimes then turns the first line with a timestamp and the
 * last line seen into timestamps. The first and last lines are kept in instance fields until
 * AddLogTimes has used them, so each Scrape starts afresh.
 */
using Aggregator.Agent.Core.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace Aggregator.Agent.Core.Utilities
{
    public sealed class AgentLogScraper
    {
        public AgentStats Scrape(DirectoryInfo directory)
        {
            return Scrape(directory, "agent.log*");
        }

        public AgentStats Scrape(DirectoryInfo directory, string filter)
        {
            var logFiles = directory.GetFiles(filter);

            var stats = new AgentStats();

            // The sort is descending by name length, then by name, for example agent.log.10, then
            // agent.log.2, then agent.log. This order decides which lines end up as first and last.
            Array.Sort(logFiles, (f1, f2) => f1.Name.Length != f2.Name.Length ? f2.Name.Length.CompareTo(f1.Name.Length) : -f1.Name.CompareTo(f2.Name));
            Array.ForEach(logFiles, agentFile =>
            {
                GetCollectionAverages(agentFile, stats);
            });

            AddLogTimes(stats);

            return stats;
        }

        public AgentStats Scrape(FileInfo file)
        {
            var stats = new AgentStats();
            GetCollectionAverages(file, stats);
            AddLogTimes(stats);
            return stats;
        }

        private void AddLogTimes(AgentStats stats)
        {
            if (null != firstLogLine)
            {
                stats.FirstLogTime = AgentLogUtilities.GetLineTime(firstLogLine);
                // The first timestamp is also echoed to the console.
                Console.WriteLine("First log time: {0}", stats.FirstLogTime.Value.Detailed());
            }

            if (null != lastLogLine)
            {
                stats.LastLogTime = AgentLogUtilities.GetLineTime(lastLogLine);
            }

            firstLogLine = lastLogLine = null;
        }

        private void GetCollectionAverages(FileInfo file, AgentStats stats)
        {
            using (var sr = new StreamReader(file.FullName))
            {
                while (true)
                {
                    var line = sr.ReadLine();
                    if (null == line)
                    {
                        return;
                    }

                    // Only the first line with a timestamp, from the first file read that has one, is kept here.
                    if (null == firstLogLine && AgentLogUtilities.GetLineTime(line).HasValue)
                    {
                        firstLogLine = line;
                    }

                    // The else-if chain puts each line into at most one category; the first phrase
                    // that matches wins.
                    if (line.Contains("Metrics collection finished"))
                    {
                        stats.Collections.CollectWorkerTime(line);
                        var metricCount = GetCollectedMetricCount(line);
                        if (metricCount.HasValue)
                        {
                            stats.Collections.Count.Add(metricCount.Value);
                        }
                    }
                    else if (line.Contains("Sync complete"))
                    {
                        stats.Sync.CollectWorkerTime(line);
                    }
                    else if (line.Contains("Collection not run"))
                    {
                        stats.Collections.Failures += 1;
                    }
                    else if (line.Contains("Performing metrics collection"))
                    {
                        stats.Collections.InhalePeriod(line);
                    }
                    else if (line.Contains("Performing sync"))
                    {
                        stats.Sync.InhalePeriod(line);
                    }
                    else if (line.Contains("Call to /sync resulted in an error"))
                    {
                        stats.Sync.Failures += 1;
                    }
                    else if (line.Contains("Start Branenor"))
                    {
                        var rebootTime = AgentLogUtilities.GetLineTime(line);
                        if (rebootTime.HasValue)
                        {
                            stats.Reboots.Add(rebootTime.Value);
                        }
                    }

                    // Every line updates this, matched or not, so at the end it holds the final
                    // line of the last file read.
                    lastLogLine = line;
                }
            }
        }

        /// <summary>
        /// Pulls the number out of a line such as "Metrics collection finished - 42 metrics". The
        /// text between "finished - " and the first lowercase "metrics" becomes "42". Returns null
        /// when either marker is missing or the text does not parse as an int.
        /// </summary>
        private int? GetCollectedMetricCount(string line)
        {
            int? result = null;
            const string prefix = "finished - ";

            int dashIndex = line.IndexOf(prefix);
            if (-1 == dashIndex)
            {
                return result;
            }

            int mIndex = line.IndexOf("metrics");
            if (-1 == mIndex)
            {
                return result;
            }

            var numStart = dashIndex + prefix.Length;
            // The minus one drops the space in front of "metrics".
            var numChars = (mIndex - numStart) - 1;
            var numStr = line.Substring(numStart, numChars);

            int count;
            if (int.TryParse(numStr, out count))
            {
                result = count;
            }

            return result;
        }

        private string firstLogLine;
        private string lastLogLine;
    }
}
