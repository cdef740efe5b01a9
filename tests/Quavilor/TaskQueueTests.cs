using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quavilor.Threading;
using Xunit;

namespace Quavilor.Tests.Quavilor
{
    public class TaskQueueTests
    {
        [Fact]
        public async Task Enqueue_RunsJobsOneAtATimeInOrder_AndGoesOnAfterAFailingJob()
        {
            var queue = new TaskQueue();
            var log = new List<string>();
            Func<string, int, Func<Task<string>>> job = (name, delay) => async () =>
            {
                lock (log) log.Add(name + " start");
                await Task.Delay(delay);
                lock (log) log.Add(name + " end");
                return name;
            };

            // Job a takes longest yet must end before b starts, which shows the jobs do not
            // overlap.
            Task<string> first = queue.Enqueue(job("a", 200));
            Task failing = queue.Enqueue(async () => { await Task.Delay(10); throw new InvalidOperationException("job failed"); });
            Task<string> second = queue.Enqueue(job("b", 50));
            Task<string> third = queue.Enqueue(job("c", 0));

            // The failing job's exception reaches only its own task, and b and c still run.
            await Assert.ThrowsAsync<InvalidOperationException>(() => failing);
            Assert.Equal(new[] { "a", "b", "c" }, await Task.WhenAll(first, second, third));
            // Strict start/end pairs prove each job finished before the next began.
            Assert.Equal(new[] { "a start", "a end", "b start", "b end", "c start", "c end" }, log);
        }
    }
}
