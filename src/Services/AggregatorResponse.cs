/*
 * The aggregator's answer: Ok when one of the URLs answered, and the text it answered with.
 */
namespace Aggregator.Agent.Core.Services
{
    public class AggregatorResponse
    {
        public bool Ok { get; internal set; }
        public string Content { get; internal set; }
    }
}
