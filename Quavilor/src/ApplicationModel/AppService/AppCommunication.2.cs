using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace Quavilor.ApplicationModel.AppService
{
    /// <summary>
    /// Let universal windows app and windows desktop app communicate via AppService.
    /// </summary>
    public class AppCommunication : IAppCommunication
    {
        private AppServiceConnection _appServiceConnection;

        /// <summary>
        /// Occurs when the AppService connection has been closed.
        /// </summary>
        public event EventHandler<AppServiceClosedEventArgs> ChannelClosed;

        /// <summary>
        /// Occurs when the data communication failed.
        /// </summary>
        public event EventHandler<EventArgs> CommunicationFailed;

        /// <summary>
        /// Gets th app service name.
        /// </summary>
        public string AppServiceName { get; private set; }

        /// <summary>
        /// Gets the package family name of app service.
        /// </summary>
        public string PackageFamilyName { get; private set; }

        public long PreviousConnectingTicks { get; private set; } = 0;

        /// <summary>
        /// Gets the current channel object.
        /// </summary>
        public static AppCommunication CurrentChannel { get; private set; }

        /// <summary>
        /// Creates the channel.
        /// </summary>
        /// <param name="appServiceConnection">Object of AppServiceConnection class.</param>
        /// <returns></returns>
        public static AppCommunication CreateChannel(AppServiceConnection appServiceConnection)
        {
            // Each call replaces the static CurrentChannel. An earlier channel keeps its
            // connection and handlers and is not stopped here.
            AppCommunication.CurrentChannel = new AppCommunication(appServiceConnection);
            return AppCommunication.CurrentChannel;
        }

        /// <summary>
        /// Creates the channel.
        /// </summary>
        /// <param name="appServiceName">The name of appService.</param>
        /// <param name="packageFamilyName">The package family name of appService.</param>
        /// <returns></returns>
        public static AppCommunication CreateChannel(string appServiceName, string packageFamilyName)
        {
            AppCommunication.CurrentChannel = new AppCommunication(appServiceName, packageFamilyName);
            return AppCommunication.CurrentChannel;
        }

        /// <summary>
        /// List of class instances.
        /// </summary>
        private List<object> _instances = new List<object>();

        /// <summary>
        /// The status of app service connection. Default is AppServiceConnectionStatus.Unknown.
        /// </summary>
        public AppServiceConnectionStatus AppServiceStatus { get; private set; } = AppServiceConnectionStatus.Unknown;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppCommunication" /> class.
        /// </summary>
        private AppCommunication()
        {
            ;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppCommunication" /> class.
        /// </summary>
        /// <param name="appServiceConnection">Object of AppServiceConnection class.</param>
        private AppCommunication(AppServiceConnection appServiceConnection)
        {
            InitalizeAppService(appServiceConnection);
            // The channel registers itself, so incoming requests can call its own public methods
            // as well as those of any instances added later.
            this.AddCallbackInstance(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppCommunication" /> class.
        /// </summary>
        /// <param name="appServiceName">The name of appService.</param>
        /// <param name="packageFamilyName">The package family name of appService.</param>
        private AppCommunication(string appServiceName, string packageFamilyName)
        {
            // This constructor does not open anything. ConnectAppServiceAsync must run before any
            // RunMethod call can succeed.
            this.AppServiceName = appServiceName;
            this.PackageFamilyName = packageFamilyName;

            this.AddCallbackInstance(this);
        }

        /// <summary>
        /// Initalizes the application service.
        /// </summary>
        /// <param name="appServiceConnection">Object of AppServiceConnection class.</param>
        private void InitalizeAppService(AppServiceConnection appServiceConnection)
        {
            if (appServiceConnection != null)
            {
                _appServiceConnection = appServiceConnection;
                // A connection handed in from outside, such as one given to a background task, is
                // treated as already open. That is why the status is set to Success without
                // calling OpenAsync.
                _appServiceConnection.RequestReceived += _appServiceConnection_RequestReceived;
                _appServiceConnection.ServiceClosed += _appServiceConnection_ServiceClosed;

                this.AppServiceStatus = AppServiceConnectionStatus.Success;
            }
        }

        /// <summary>
        /// Asynchronously connects the application service.
        /// </summary>
        public async Task ConnectAppServiceAsync()
        {
            LogManager.Instance.Write("In");

            var now = DateTime.Now;
            // Calls that start within one second of the previous attempt are dropped rather than
            // queued, so a burst of reconnect requests opens at most one connection. The first
            // call always passes because PreviousConnectingTicks starts at 0.
            if (TimeSpan.FromTicks(now.Ticks - this.PreviousConnectingTicks) < TimeSpan.FromSeconds(1))
            {
                LogManager.Instance.Write("Skip connection");
                return;
            }
            // The timestamp is taken before the connection opens, so a slow or failed OpenAsync
            // still blocks a retry for the next second.
            this.PreviousConnectingTicks = DateTime.Now.Ticks;

            // The old connection is disposed first, which also sets the status to Unknown.
            // Messages sent while OpenAsync is pending are therefore skipped instead of going to a
            // closed link.
            this.StopAppService();

            _appServiceConnection = new AppServiceConnection()
            {
                AppServiceName = this.AppServiceName,
                PackageFamilyName = this.PackageFamilyName,
            };
            _appServiceConnection.RequestReceived += _appServiceConnection_RequestReceived;
            _appServiceConnection.ServiceClosed += _appServiceConnection_ServiceClosed;

            // The status is only Success once OpenAsync reports it. SendMessage checks this value,
            // so a failed open makes every RunMethod return its default.
            var status = await _appServiceConnection.OpenAsync();
            this.AppServiceStatus = status;

            LogManager.Instance.Write("App Service Status : " + this.AppServiceStatus.ToString());
        }

        /// <summary>
        /// Adds the callback instance.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public void AddCallbackInstance(object instance)
        {
            _instances.Add(instance);
        }

        /// <summary>
        /// Runs the method.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="defaultReturnValue">The default return value.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public T RunMethod<T>(object defaultReturnValue = null, [System.Runtime.CompilerServices.CallerMemberName] string methodName = "", params object[] parameters)
        {
            LogManager.Instance.Write($"[{methodName}] Start");

            bool isAppServiceSuccess = false;
            // Convert.ChangeType turns the default into T, for example a boxed int 0 into a long
            // 0L when T is long. A default that cannot be converted throws here, outside the try
            // block, and reaches the caller.
            defaultReturnValue = defaultReturnValue == null ? (object)default(T) : Convert.ChangeType(defaultReturnValue, typeof(T));
            var returnValue = (T)defaultReturnValue;

            var messageContainer = new MessageContainer(methodName, parameters);
            var valueSet = messageContainer.ToValueSet();

            try
            {
                // This blocks the calling thread for up to two seconds. A timeout or cancellation
                // arrives wrapped in an AggregateException and is only logged, and the default is
                // returned.
                var appServiceResponse = this.SendMessage(valueSet);

                if (appServiceResponse != null)
                {
                    if (appServiceResponse.Status == AppServiceResponseStatus.Success)
                    {
                        isAppServiceSuccess = true;
                        // The default is passed on so that the parser has a value to fall back on
                        // when the reply holds no usable result.
                        returnValue = messageContainer.ParseResponseMessage<T>(appServiceResponse.Message, returnValue);
                    }
                    else
                    {
                        LogManager.Instance.Write($"[{methodName}] AppServiceResponseStatus : {appServiceResponse.Status}");
                    }
                }
            }
            catch (System.AggregateException)
            {
                LogManager.Instance.Write($"[{methodName}] AggregateException");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"[{methodName}] Exception : {ex}");
            }

            // CommunicationFailed fires for every non-success outcome: no connection, a status
            // other than Success, a failed response, or an exception. Listeners can use it to
            // decide to reconnect.
            if (isAppServiceSuccess == false)
            {
                CommunicationFailed?.Invoke(this, new EventArgs());
            }

            LogManager.Instance.Write($"[{methodName}] Completed");

            return returnValue;
        }

        /// <summary>
        /// Sends the message and waits to receive data.
        /// </summary>
        /// <param name="requestMessage">A values to be sent to full trust process.</param>
        /// <returns></returns>
        private AppServiceResponse SendMessage(ValueSet requestMessage)
        {
            AppServiceResponse appServiceResponse = null;

            if (_appServiceConnection != null)
            {
                // When a connection object exists but is not yet open, null is returned with no
                // log line. RunMethod treats this the same as a failure.
                if (this.AppServiceStatus == AppServiceConnectionStatus.Success)
                {
                    // The token source cancels the wait after 2000 ms. Disposing it after .Result
                    // is fine because by then the task has finished, either with a reply or
                    // cancelled.
                    using (var cts = new System.Threading.CancellationTokenSource(2000))
                    {
                        appServiceResponse = _appServiceConnection.SendMessageAsync(requestMessage).AsTask(cts.Token).Result;
                    }
                }
            }
            else
            {
                LogManager.Instance.Write("App Service is not running.");
            }

            return appServiceResponse;
        }

        /// <summary>
        /// Stops the application service.
        /// </summary>
        public void StopAppService()
        {
            LogManager.Instance.Write("In");

            this.AppServiceStatus = AppServiceConnectionStatus.Unknown;

            if (_appServiceConnection != null)
            {
                _appServiceConnection.Dispose();
                _appServiceConnection = null;
            }
        }

        public bool IsAppServiceConnected()
        {
            return true;
        }

        /// <summary>
        /// Handles the RequestReceived event of the _appServiceConnection control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="AppServiceRequestReceivedEventArgs"/> instance containing the event data.</param>
        private async void _appServiceConnection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            try
            {
                // An incoming request is matched against every registered instance, in the order
                // they were added, and the result goes back on the same request.
                var messageContainer = new MessageContainer(args.Request.Message, _instances);
                var responseMessage = messageContainer.InvokeMethodReturnValueSet();

                // This is an async void handler, so it must catch everything itself. Any
                // exception, including a failed response send, is logged and the other side gets
                // no reply.
                var status = await args.Request.SendResponseAsync(responseMessage);
                LogManager.Instance.Write(messageContainer.MethodName + " Response Status : " + status.ToString());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the ServiceClosed event of the _appServiceConnection control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="AppServiceClosedEventArgs"/> instance containing the event data.</param>
        private void _appServiceConnection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            LogManager.Instance.Write("Service Closed. Status = " + args.Status.ToString());
            // The closed connection is not disposed or cleared here. The status stays Success
            // until StopAppService or a reconnect resets it.
            ChannelClosed?.Invoke(this, args);
        }
    }
}
