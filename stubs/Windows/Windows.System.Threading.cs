// Stand-in for the Windows Runtime namespace Windows.System.Threading (thread-pool timers over System.Threading.Timer).
using System;
using System.Threading;

namespace Windows.System.Threading
{
    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    /// <summary>A one-shot or periodic timer that runs its handler on the thread pool until canceled.</summary>
    public sealed class ThreadPoolTimer
    {
        private readonly TimerElapsedHandler _handler;
        private Timer _timer;
        private int _canceled;

        private ThreadPoolTimer(TimerElapsedHandler handler, TimeSpan delay, TimeSpan period)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            _handler = handler;
            _timer = new Timer(Elapsed, null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(delay, period == TimeSpan.Zero ? Timeout.InfiniteTimeSpan : period);
        }

        public static ThreadPoolTimer CreateTimer(TimerElapsedHandler handler, TimeSpan delay)
            => new ThreadPoolTimer(handler, delay, TimeSpan.Zero);

        public static ThreadPoolTimer CreatePeriodicTimer(TimerElapsedHandler handler, TimeSpan period)
            => new ThreadPoolTimer(handler, period, period);

        private void Elapsed(object state)
        {
            if (Volatile.Read(ref _canceled) != 0) return;
            _handler(this);
        }

        public void Cancel()
        {
            if (Interlocked.Exchange(ref _canceled, 1) != 0) return;
            var timer = Interlocked.Exchange(ref _timer, null);
            timer?.Dispose();
        }
    }
}
