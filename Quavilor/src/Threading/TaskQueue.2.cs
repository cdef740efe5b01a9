/*
 * Limits how many asynchronous operations run at once, one by default, with a SemaphoreSlim slot
 * taken before each operation starts and returned when it finishes or fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

// Thread Queue

namespace Quavilor.Threading
{
    public class TaskQueue
    {
        private SemaphoreSlim semaphore;
        /// <summary>
        /// Keeps the initial slot count so Dispose can build a replacement semaphore of the same
        /// size.
        /// </summary>
        private int count;

        public TaskQueue(int initialCount = 1)
        {
            this.count = initialCount;
            this.semaphore = new SemaphoreSlim(initialCount);
        }

        public async Task<T> Enqueue<T>(Func<Task<T>> taskGenerator)
        {
            await this.semaphore.WaitAsync();
            try
            {
                // The generator is called only after a slot is taken, so its work cannot start
                // early. The finally block returns the slot even if the generator throws or its
                // task faults.
                return await taskGenerator();
            }
            finally
            {
                this.semaphore.Release();
            }
        }

        public async Task Enqueue(Func<Task> taskGenerator)
        {
            await this.semaphore.WaitAsync();
            try
            {
                await taskGenerator();
            }
            finally
            {
                this.semaphore.Release();
            }
        }

        /// <summary>
        /// Disposes the semaphore and installs a fresh one with all slots free, so the queue stays
        /// usable afterwards. Exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.semaphore.Dispose();
                this.semaphore = new SemaphoreSlim(this.count);
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Returns the number of free slots right now, 0 while all are busy, or -1 if reading the
        /// semaphore throws.
        /// </summary>
        public int GetCurrentCount()
        {
            try
            {
                return this.semaphore.CurrentCount;
            }
            catch (Exception)
            {

            }

            return -1;
        }
    }
}
