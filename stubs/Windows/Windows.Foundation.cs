// Stand-in for the Windows Runtime namespace Windows.Foundation (async operations over Task, events, Point).
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// Only Cancel is declared here; the Windows interface also has Id, Status, ErrorCode and
    /// Close, and results here come through AsyncInfo.GetTask.
    /// </summary>
    public interface IAsyncInfo
    {
        void Cancel();
    }

    public interface IAsyncAction : IAsyncInfo
    {
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
    }

    /// <summary>
    /// No Progress event is declared, so progress is never reported, unlike the Windows interface.
    /// </summary>
    public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo
    {
    }

    /// <summary>Gives the Task behind an async operation of this stand-in.</summary>
    internal interface ITaskAsyncInfo<TResult>
    {
        Task<TResult> Task { get; }
    }

    /// <summary>An async operation run by a Task; Cancel signals the token the work was started with.</summary>
    internal class TaskAsyncInfo<TResult> : IAsyncAction, IAsyncOperation<TResult>, ITaskAsyncInfo<TResult>
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Task<TResult> _task;

        public TaskAsyncInfo(Func<CancellationToken, Task<TResult>> work)
        {
            Task<TResult> started;
            try
            {
                started = work(_cts.Token) ?? global::System.Threading.Tasks.Task.FromResult(default(TResult));
            }
            catch (Exception e)
            {
                var failed = new TaskCompletionSource<TResult>();
                failed.SetException(e);
                started = failed.Task;
            }
            _task = EndOnCancel(started);
        }

        public TaskAsyncInfo(Task<TResult> task)
        {
            _task = EndOnCancel(task);
        }

        // The operation ends as canceled as soon as Cancel is called, even when the work goes on.
        private Task<TResult> EndOnCancel(Task<TResult> work)
        {
            if (work.IsCompleted) return work;
            var tcs = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = _cts.Token.Register(() => tcs.TrySetCanceled());
            work.ContinueWith(t =>
            {
                registration.Dispose();
                if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) tcs.TrySetCanceled();
                else tcs.TrySetResult(t.Result);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return tcs.Task;
        }

        public Task<TResult> Task => _task;

        public void Cancel()
        {
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    internal class TaskAsyncInfoWithProgress<TResult, TProgress> : TaskAsyncInfo<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        public TaskAsyncInfoWithProgress(Func<CancellationToken, Task<TResult>> work) : base(work) { }
    }

    internal static class AsyncInfo
    {
        public static IAsyncAction Run(Func<CancellationToken, Task> work)
            => new TaskAsyncInfo<bool>(async ct => { await work(ct).ConfigureAwait(false); return true; });

        public static IAsyncOperation<T> Run<T>(Func<CancellationToken, Task<T>> work)
            => new TaskAsyncInfo<T>(work);

        public static IAsyncOperation<T> FromResult<T>(T value)
            => new TaskAsyncInfo<T>(global::System.Threading.Tasks.Task.FromResult(value));

        public static IAsyncAction Completed()
            => new TaskAsyncInfo<bool>(global::System.Threading.Tasks.Task.FromResult(true));

        public static IAsyncOperationWithProgress<T, P> RunWithProgress<T, P>(Func<CancellationToken, Task<T>> work)
            => new TaskAsyncInfoWithProgress<T, P>(work);

        public static Task<T> GetTask<T>(IAsyncInfo info)
        {
            if (info is ITaskAsyncInfo<T> t) return t.Task;
            throw new NotSupportedException("Unknown async operation: " + info?.GetType());
        }
    }

    /// <summary>A point (X, Y); settable and serializable, as the callers pass it as XML and JSON.</summary>
    [DataContract]
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Y { get; set; }
    }
}
