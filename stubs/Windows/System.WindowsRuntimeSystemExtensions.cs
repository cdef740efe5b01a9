// Stand-in for the Windows Runtime interop extension methods of System.WindowsRuntimeSystemExtensions (await/AsTask on WinRT async operations).
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using global::Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only the overload with a token is here; the library also has AsTask with no token.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
            => WithCancellation(source, AsyncInfo.GetTask<TResult>(source), cancellationToken);

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => ((Task)AsyncInfo.GetTask<bool>(source)).GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => AsyncInfo.GetTask<TResult>(source).GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
            => AsyncInfo.GetTask<TResult>(source).GetAwaiter();

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return new TaskAsyncInfo<TResult>(source);
        }

        // The task of the operation, ended early as canceled (and the operation canceled) when the token fires.
        internal static Task<T> WithCancellation<T>(IAsyncInfo source, Task<T> task, CancellationToken ct)
        {
            if (!ct.CanBeCanceled || task.IsCompleted) return task;
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var reg = ct.Register(() =>
            {
                if (tcs.TrySetCanceled()) source.Cancel();
            });
            task.ContinueWith(t =>
            {
                reg.Dispose();
                if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) tcs.TrySetCanceled();
                else tcs.TrySetResult(t.Result);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return tcs.Task;
        }
    }
}
