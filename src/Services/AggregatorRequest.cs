/*
 * One request to the aggregator: the endpoint under each aggregator URL, the timeout in
 * milliseconds, and the sink that hears of each failed attempt.
 */
using Aggregator.Agent.Core.ComponentModel;

namespace Aggregator.Agent.Core.Services
{
    public class AggregatorRequest
    {
        public AggregatorRequest(IErrorMessageSink errorSink)
        {
            ErrorSink = errorSink;
        }

        public IErrorMessageSink ErrorSink { get; }
        public string Endpoint { get; set; }
        public int Timeout { get; set; }
    }
}
