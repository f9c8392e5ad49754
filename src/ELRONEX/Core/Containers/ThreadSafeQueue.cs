/*
 * A queue that one thread fills while another takes everything queued so far in one call.
 */
using System.Collections.Generic;

namespace ELRONEX.Core.Containers
{
    public class ThreadSafeQueue<T>
    {
        private readonly object syncLock = new object();
        private Queue<T> queue = new Queue<T>();

        public void Enqueue(T item)
        {
            lock (syncLock)
                queue.Enqueue(item);
        }

        /// <summary>
        ///     Takes every queued item, oldest first, and leaves this queue empty.
        /// </summary>
        public Queue<T> DequeueAll()
        {
            lock (syncLock)
            {
                Queue<T> all = queue;
                queue = new Queue<T>();
                return all;
            }
        }
    }
}
