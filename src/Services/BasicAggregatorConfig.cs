/*
 * Where BasicAggregatorService sends its requests, and whether it checks the servers'
 * certificates.
 */
using System.Collections.Generic;

namespace Aggregator.Agent.Core.Services
{
    public class BasicAggregatorConfig
    {
        public IEnumerable<string> AggregatorUrls { get; set; }
        public bool ValidateCerts { get; set; }
    }
}
