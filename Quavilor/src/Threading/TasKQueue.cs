/*
 * Limits how many asynchronous jobs run at once with one SemaphoreSlim. Each Enqueue waits for a
 * slot, runs the job and frees the slot when the job ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilor.Threading
{
    public class TaskQueue
    {
        private SemaphoreSlim semaphore;
        private int count = 0;

        /// <summary>
        /// The default of 1 runs jobs one at a time. A count of 0 makes every Enqueue wait forever,
        /// and a negative count makes SemaphoreSlim throw.
        /// </summary>
        public TaskQueue(int initialCount = 1)
        {
            count = initialCount;
            semaphore = new SemaphoreSlim(initialCount);
        }

        public async Task<T> Enqueue<T>(Func<Task<T>> taskGenerator)
        {
            await semaphore.WaitAsync();
            try
            {
                // The generator is called only once a slot is held, so no work starts early.
                return await taskGenerator();
            }
            finally
            {
                // Released in finally, so a throwing generator or a faulted task still frees its
                // slot.
                semaphore.Release();
            }
        }

        public async Task Enqueue(Func<Task> taskGenerator)
        {
            await semaphore.WaitAsync();
            try
            {
                await taskGenerator();
            }
            finally
            {
                semaphore.Release();
            }
        }

        public void Dispose()
        {
            try
            {
                semaphore.Dispose();
                // A fresh semaphore with the starting count replaces the disposed one, so the
                // queue stays usable.
                semaphore = new SemaphoreSlim(count);
            }
            catch (Exception)
            {
            }
        }

        public int GetCurrentCount()
        {
            try
            {
                return semaphore.CurrentCount;
            }
            catch (Exception)
            {
            }

            // -1 signals that reading the count threw.
            return -1;
        }
    }
}
