/*
 * A bounded producer-consumer queue guarded by one monitor. Enqueue blocks while the queue is full
 * and Dequeue blocks while it is empty; each wakes all waiters after changing the count. Shutdown
 * wakes every waiter. After it, Enqueue refuses new items, while Dequeue keeps handing out the
 * items that remain and returns Shutdown only once the queue is empty.
 */
using System.Collections.Generic;

namespace Aggregator.Agent.Core.Utilities
{
    public sealed class BlockingQueue<T>
    {
        public BlockingQueue(int size = 10)
        {
            this.size = size;
        }

        public void Shutdown()
        {
            lock (monitor)
            {
                quit = true;
                System.Threading.Monitor.PulseAll(monitor);
            }
        }

        public bool Enqueue(T t)
        {
            lock (monitor)
            {
                // The while loop re-checks the condition after waking, because PulseAll wakes
                // producers and consumers alike.
                while (!quit && queue.Count >= size)
                {
                    System.Threading.Monitor.Wait(monitor);
                }

                if (quit)
                {
                    return false;
                }

                queue.Enqueue(t);
                System.Threading.Monitor.PulseAll(monitor);
            }

            return true;
        }

        public DequeueResult Dequeue(out T t)
        {
            t = default(T);
            lock (monitor)
            {
                while (!quit && queue.Count == 0)
                {
                    System.Threading.Monitor.Wait(monitor);
                }

                // The check is on emptiness rather than quit, so items queued before Shutdown are
                // still delivered.
                if (queue.Count == 0)
                {
                    return DequeueResult.Shutdown;
                }

                t = queue.Dequeue();
                System.Threading.Monitor.PulseAll(monitor);
            }

            return DequeueResult.ItemFound;
        }

        private readonly int size;
        private bool quit;
        private readonly Queue<T> queue = new Queue<T>();
        private readonly object monitor = new object();
    }
}
