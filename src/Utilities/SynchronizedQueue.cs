using System.Collections.Generic;

namespace Aggregator.Agent.Core.Utilities
{
    /// <summary>
    /// Thread-safe queue
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class SynchronizedQueue<T>
    {
        /// <summary>
        /// Has items to dequeue?
        /// </summary>
        public bool HasItems
        {
            get
            {
                return (queue.Count > 0);
            }
        }

        /// <summary>
        /// Enqueues item. 
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
            }
        }
        /// <summary>
        /// Dequeues item data, returns null if queue is empty. 
        /// </summary>
        public T Dequeue()
        {
            lock (queue)
            {
                return queue.Count > 0 ? queue.Dequeue() : default(T);
            }
        }

        /// <summary>
        /// queue
        /// </summary>
        readonly Queue<T> queue = new Queue<T>();
    }
}
