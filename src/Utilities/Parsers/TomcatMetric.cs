using System;
using System.Collections.Generic;
using System.Linq;

namespace Aggregator.Agent.Core.Utilities.Parsers
{
    /// <summary>
    /// Encapsulates tomcat metric with all it's members if applicable. 
    /// </summary>
    public sealed class TomcatMetric
    {
        /// <summary>
        /// Original metric name (all in lower case)
        /// </summary>
        public string Metric { get; }

        /// <summary>
        /// Metric options  if any
        /// </summary>
        public List<KeyValuePair<string, float>> Options
        {
            get
            {
                return options;
            }
        }

        /// <summary>
        /// Adds option with its name in lower case
        /// </summary>
        /// <param name="option"></param>
        /// <param name="val"></param>
        public void AddOption(string option, float val)
        {
            options.Add(new KeyValuePair<string, float>(option.ToLower(), val));
        }

        /// <summary>
        /// List of options retrieved from the metric
        /// </summary>
        readonly List<KeyValuePair<string, float>> options = new List<KeyValuePair<string, float>>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="metric"></param>
        public TomcatMetric(string metric)
        {
            Metric = metric.ToLower();
        }
    }
}
