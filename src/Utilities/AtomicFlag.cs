/*
 * A boolean flag that one thread may set or clear while another reads it.
 */
using System.Threading;

namespace Aggregator.Agent.Core.Utilities
{
    public sealed class AtomicFlag
    {
        private int value;

        public AtomicFlag(bool initial)
        {
            value = initial ? 1 : 0;
        }

        public bool IsSet
        {
            get
            {
                return Volatile.Read(ref value) == 1;
            }
        }

        public void Set()
        {
            Interlocked.Exchange(ref value, 1);
        }

        public void Clear()
        {
            Interlocked.Exchange(ref value, 0);
        }
    }
}
