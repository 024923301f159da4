/*
 * Outcome of BlockingQueue.Dequeue: an item was handed out, or the queue is shut down and empty.
 */
namespace Aggregator.Agent.Core.Utilities
{
    public enum DequeueResult
    {
        ItemFound,
        Shutdown
    }
}
