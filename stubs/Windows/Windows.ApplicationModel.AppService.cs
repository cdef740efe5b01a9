// Stand-in for the Windows Runtime namespace Windows.ApplicationModel.AppService (app service connections paired in the process).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success = 0,
        AppUnavailable = 2,
        Unknown = 4,
    }

    public enum AppServiceResponseStatus
    {
        Success = 0,
        Failure = 1,
    }

    public enum AppServiceClosedStatus
    {
        Completed = 0,
    }

    /// <summary>
    /// One end of an app service channel. Two connections are paired in the process: the one that calls OpenAsync
    /// (the program's side) and the one handed to the host registered with <see cref="RegisterAppService"/> for the
    /// same AppServiceName and PackageFamilyName (the store app's side, played by a test). OpenAsync answers
    /// AppUnavailable when no host is registered. Messages pass as copies of their ValueSets, both ways.
    /// </summary>
    public sealed class AppServiceConnection : IDisposable
    {
        private static readonly Dictionary<string, Action<AppServiceConnection>> Hosts = new Dictionary<string, Action<AppServiceConnection>>();

        private readonly object _lock = new object();
        private AppServiceConnection _peer;
        private bool _closed;
        private readonly List<AppServiceRequest> _pending = new List<AppServiceRequest>();

        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        private static string HostKey(string appServiceName, string packageFamilyName) => appServiceName + "\n" + packageFamilyName;

        /// <summary>
        /// Hosts an app service (the store app's side) in the process: each connection that opens
        /// <paramref name="appServiceName"/> of <paramref name="packageFamilyName"/> is paired with a new connection
        /// handed to <paramref name="connectionReceived"/>, which subscribes to its RequestReceived and may send
        /// messages back through it. A null handler removes the host.
        /// </summary>
        public static void RegisterAppService(string appServiceName, string packageFamilyName, Action<AppServiceConnection> connectionReceived)
        {
            lock (Hosts)
            {
                if (connectionReceived == null) Hosts.Remove(HostKey(appServiceName, packageFamilyName));
                else Hosts[HostKey(appServiceName, packageFamilyName)] = connectionReceived;
            }
        }

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                lock (_lock)
                {
                    if (_closed) throw new ObjectDisposedException(nameof(AppServiceConnection));
                    if (_peer != null) return AppServiceConnectionStatus.Success;
                }
                Action<AppServiceConnection> host;
                lock (Hosts)
                {
                    if (!Hosts.TryGetValue(HostKey(AppServiceName, PackageFamilyName), out host)) return AppServiceConnectionStatus.AppUnavailable;
                }
                var peer = new AppServiceConnection { AppServiceName = AppServiceName, PackageFamilyName = PackageFamilyName };
                lock (_lock) { _peer = peer; }
                lock (peer._lock) { peer._peer = this; }
                host(peer);
                return AppServiceConnectionStatus.Success;
            }));
        }

        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            var copy = Copy(message);
            return AsyncInfo.Run(ct =>
            {
                var request = new AppServiceRequest(copy);
                AppServiceConnection peer;
                lock (_lock)
                {
                    peer = _closed ? null : _peer;
                    if (peer != null) _pending.Add(request);
                }
                if (peer == null) return Task.FromResult(new AppServiceResponse(AppServiceResponseStatus.Failure, null));
                request.Response.ContinueWith(t => { lock (_lock) _pending.Remove(request); }, TaskContinuationOptions.ExecuteSynchronously);
                peer.Receive(request);
                return request.Response;
            });
        }

        // Raises RequestReceived on this side (on a pool thread); the request completes with the response sent to it.
        private void Receive(AppServiceRequest request)
        {
            Task.Run(() =>
            {
                var args = new AppServiceRequestReceivedEventArgs(request);
                try
                {
                    RequestReceived?.Invoke(this, args);
                }
                finally
                {
                    args.HandlerReturned();
                }
            });
        }

        // The requests sent and not answered fail when the channel closes.
        private void FailPending()
        {
            List<AppServiceRequest> pending;
            lock (_lock)
            {
                pending = _pending.ToList();
                _pending.Clear();
            }
            foreach (var request in pending) request.Fail();
        }

        internal static ValueSet Copy(ValueSet message)
        {
            if (message == null) return null;
            var copy = new ValueSet();
            foreach (var item in message) copy.Add(item.Key, item.Value);
            return copy;
        }

        public void Dispose()
        {
            AppServiceConnection peer;
            lock (_lock)
            {
                if (_closed) return;
                _closed = true;
                peer = _peer;
                _peer = null;
            }
            FailPending();
            if (peer != null) peer.Closed(AppServiceClosedStatus.Completed);
        }

        // The other side went away.
        private void Closed(AppServiceClosedStatus status)
        {
            lock (_lock)
            {
                if (_peer == null) return;
                _peer = null;
            }
            FailPending();
            Task.Run(() => ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs(status)));
        }
    }

    public sealed class AppServiceRequest
    {
        private readonly TaskCompletionSource<AppServiceResponse> _response = new TaskCompletionSource<AppServiceResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        public ValueSet Message { get; }

        internal Task<AppServiceResponse> Response => _response.Task;

        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            var copy = AppServiceConnection.Copy(message);
            var sent = _response.TrySetResult(new AppServiceResponse(AppServiceResponseStatus.Success, copy));
            return AsyncInfo.FromResult(sent ? AppServiceResponseStatus.Success : AppServiceResponseStatus.Failure);
        }

        internal void Fail()
        {
            _response.TrySetResult(new AppServiceResponse(AppServiceResponseStatus.Failure, null));
        }

        // With no response sent, the caller gets an empty successful response.
        internal void CompleteEmpty()
        {
            _response.TrySetResult(new AppServiceResponse(AppServiceResponseStatus.Success, new ValueSet()));
        }
    }

    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(AppServiceResponseStatus status, ValueSet message)
        {
            Status = status;
            Message = message;
        }

        public ValueSet Message { get; }

        public AppServiceResponseStatus Status { get; }
    }

    public sealed class AppServiceDeferral
    {
        private readonly Action _complete;

        internal AppServiceDeferral(Action complete)
        {
            _complete = complete;
        }

        public void Complete() => _complete();
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        private int _deferrals;
        private bool _handlerReturned;

        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }

        /// <summary>Keeps the request open after the handler returns, until Complete (or a response).</summary>
        public AppServiceDeferral GetDeferral()
        {
            lock (this) _deferrals++;
            var done = false;
            return new AppServiceDeferral(() =>
            {
                lock (this)
                {
                    if (done) return;
                    done = true;
                    _deferrals--;
                }
                Settle();
            });
        }

        internal void HandlerReturned()
        {
            lock (this) _handlerReturned = true;
            Settle();
        }

        private void Settle()
        {
            lock (this)
            {
                if (!_handlerReturned || _deferrals > 0) return;
            }
            Request.CompleteEmpty();
        }
    }

    public sealed class AppServiceClosedEventArgs
    {
        internal AppServiceClosedEventArgs(AppServiceClosedStatus status)
        {
            Status = status;
        }

        public AppServiceClosedStatus Status { get; }
    }
}
