// Stand-in for the Windows Runtime namespace Windows.System.Threading (thread-pool timers over System.Threading.Timer).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Windows.System.Threading
{
    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    /// <summary>
    /// A one-shot or periodic timer that runs its handler on the thread pool until canceled. A timer is kept alive
    /// while it is due, whether or not its creator keeps it.
    /// </summary>
    public sealed class ThreadPoolTimer
    {
        private static readonly HashSet<ThreadPoolTimer> Active = new HashSet<ThreadPoolTimer>();

        private readonly TimerElapsedHandler _handler;
        private readonly bool _periodic;
        private Timer _timer;
        private int _canceled;

        private ThreadPoolTimer(TimerElapsedHandler handler, TimeSpan delay, TimeSpan period)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            _handler = handler;
            _periodic = period != TimeSpan.Zero;
            lock (Active) Active.Add(this);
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
            if (!_periodic) lock (Active) Active.Remove(this);
            _handler(this);
        }

        public void Cancel()
        {
            if (Interlocked.Exchange(ref _canceled, 1) != 0) return;
            lock (Active) Active.Remove(this);
            var timer = Interlocked.Exchange(ref _timer, null);
            timer?.Dispose();
        }
    }
}
