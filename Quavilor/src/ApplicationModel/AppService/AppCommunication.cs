/*
 * Wraps a Windows AppServiceConnection as a two-way call channel. Outgoing calls are packed by
 * MessageContainer into a ValueSet, sent with a blocking two-second wait, and the reply is parsed
 * into the caller's type. Incoming requests are dispatched by MessageContainer to the registered
 * callback instances and then answered. One CreateChannel form adopts an already-open connection;
 * the other only stores a service name and package family name, so ConnectAppServiceAsync must
 * open the connection before any call. Failed calls raise CommunicationFailed and return a default
 * value, and a closed connection raises ChannelClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using System.Threading;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ApplicationModel.AppService
{
    /// <summary>
    /// App Service 이벤트 통신 채널 for UWP
    /// WPF 쪽에 App Service Provider (Server)가 구현되어 있어야 함
    /// </summary>
    public class AppCommunication : IAppCommunication
    {
        #region Singleton, Constuctors

        /// <summary>
        /// Each CreateChannel call overwrites this with a new channel, and the previous channel is
        /// not stopped here.
        /// </summary>
        public static AppCommunication CurrentChannel { get; private set; }

        // 외부에서 사용하는 App Service인 경우
        // 채널을 생성한 뒤 App Service를 실행
        public static AppCommunication CreateChannel(AppServiceConnection appServiceConnection)
        {
            CurrentChannel = new AppCommunication(appServiceConnection);
            return CurrentChannel;
        }

        // 내부에서 사용하는 App Service인 경우
        // App Service를 백그라운드에서 미리 실행해 놓은 뒤 채널을 생성
        public static AppCommunication CreateChannel(string appServiceName, string packageFamilyName)
        {
            CurrentChannel = new AppCommunication(appServiceName, packageFamilyName);
            return CurrentChannel;
        }

        /// <summary>
        /// These are the objects MessageContainer receives for handling incoming requests; each
        /// constructor adds the channel itself first.
        /// </summary>
        private List<object> _instances = new List<object>();
        private AppCommunication() { }

        // 외부에서 사용하는 App Service인 경우
        // 채널을 생성한 뒤 App Service를 실행
        private AppCommunication(AppServiceConnection appServiceConnection)
        {
            // With a null connection nothing is attached and the status stays Unknown, so sends
            // fail until ConnectAppServiceAsync runs.
            InitalizeAppService(appServiceConnection);
            AddCallbackInstance(this);
        }

        // 내부에서 사용하는 App Service인 경우
        // App Service를 백그라운드에서 미리 실행해 놓은 뒤 채널을 생성
        private AppCommunication(string appServiceName, string packageFamilyName)
        {
            // No connection is opened here; until ConnectAppServiceAsync succeeds, SendMessage
            // returns null and every RunMethod call reports failure.
            AppServiceName = appServiceName;
            PackageFamilyName = packageFamilyName;
            AddCallbackInstance(this);
        }

        private void InitalizeAppService(AppServiceConnection appServiceConnection)
        {
            if (appServiceConnection != null)
            {
                _appServiceConnection = appServiceConnection;
                _appServiceConnection.RequestReceived += _appServiceConnection_RequestReceived;
                _appServiceConnection.ServiceClosed += _appServiceConnection_ServiceClosed;
                // The given connection is not opened here, yet the status is set to Success
                // because SendMessage sends only when the status is Success.
                AppServiceStatus = AppServiceConnectionStatus.Success;
            }
        }

        #endregion Singleton, Constuctors

        #region Properties, Events

        private AppServiceConnection _appServiceConnection;
        public AppServiceConnectionStatus AppServiceStatus { get; private set; } = AppServiceConnectionStatus.Unknown;
        public event EventHandler<AppServiceClosedEventArgs> ChannelClosed;
        public event EventHandler<EventArgs> CommunicationFailed;

        /// <summary>
        /// App Service 이름
        /// </summary>
        public string AppServiceName { get; private set; }
        /// <summary>
        /// App Service의 Package Name
        /// AppService를 dll의 형태로 NuGet을 통해서 배포하는 경우는
        /// PackageFamilyName을 설정하지 않는다.
        /// </summary>
        public string PackageFamilyName { get; private set; }
        /// <summary>
        /// This holds the DateTime.Now ticks of the last connection attempt and is used to throttle
        /// reconnects.
        /// </summary>
        public TimeSpan PreviousConnectingTime { get; private set; }

        #endregion Properties, Events

        #region App Service Methods
        /// <summary>
        /// App Service 연결 시도 메소드
        /// </summary>
        /// <returns></returns>
        public async Task ConnectAppServiceAsync()
        {
            LogManager.Instance.Write("In");
            var nowTime = DateTime.Now;
            // Suppose the last attempt was at 10.0 s and this one is at 10.4 s: the span is 0.4 s,
            // so the attempt is skipped. On the first call the value is zero, so the span is huge
            // and the connection proceeds; a negative span also proceeds.
            var span = TimeSpan.FromTicks(nowTime.Ticks) - PreviousConnectingTime;
            if (span < TimeSpan.FromSeconds(1) && span > TimeSpan.Zero)
            {
                LogManager.Instance.Write("Skip connection");
                return;
            }
            // The time is stamped before OpenAsync is awaited, so a second call made within one
            // second while opening is still pending is skipped.
            PreviousConnectingTime = TimeSpan.FromTicks(DateTime.Now.Ticks);

            // Disposing the old connection also resets the status to Unknown, so no send can use
            // it while the new one opens.
            StopAppService();
            _appServiceConnection = new AppServiceConnection();

            // A Package Family Name never includes a version number, architecture, and resource id.
            // Package Full Name includes it.
            // Returns a string of the form "PackageName_PackagePublisherId". You can use this name to distinguish your application from other applications. 
            _appServiceConnection.AppServiceName = AppServiceName;
            _appServiceConnection.PackageFamilyName = PackageFamilyName;
            _appServiceConnection.RequestReceived += _appServiceConnection_RequestReceived;
            _appServiceConnection.ServiceClosed += _appServiceConnection_ServiceClosed;
            // Any result other than Success leaves SendMessage returning null, and RunMethod then
            // raises CommunicationFailed.
            AppServiceStatus = await _appServiceConnection.OpenAsync();
            LogManager.Instance.Write("App Service Status : " + AppServiceStatus.ToString());
        }

        /// <summary>
        /// Duplicates are not checked, so the same object can be registered more than once.
        /// </summary>
        public void AddCallbackInstance(object instance)
        {
            _instances.Add(instance);
        }

        /// <summary>
        /// App Service에 등록된 Api를 실행
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="defaultReturnValue"></param>
        /// <param name="methodName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public T RunMethod<T>(object defaultReturnValue = null,
            [CallerMemberName] string methodName = "", params object[] parameters)
        {
            // Through CallerMemberName, a wrapper method named like the remote API can call
            // RunMethod without passing the name.
            LogManager.Instance.Write("[" + methodName + "] Start");
            var isCompleted = false;

            // return type 만큼 강제 형변환
            defaultReturnValue = defaultReturnValue == null ? (object)default(T) : Convert.ChangeType(defaultReturnValue, typeof(T));
            var returnValue = (T)defaultReturnValue;
            var messageContainer = new MessageContainer(methodName, parameters);
            var valueSet = messageContainer.ToValueSet();

            try
            {
                var appServiceResponse = SendMessage(valueSet);
                if (appServiceResponse != null)
                {
                    if (appServiceResponse.Status == AppServiceResponseStatus.Success)
                    {
                        isCompleted = true;
                        // The converted default is passed along with the response message to the
                        // parser.
                        returnValue = messageContainer.ParseResponseMessage<T>(appServiceResponse.Message, returnValue);
                    }
                    else
                    {
                        LogManager.Instance.Write($"[{methodName}] AppServiceResponseStatus : {appServiceResponse.Status}");
                    }
                }
            }
            catch (AggregateException)
            {
                // task.Result in SendMessage wraps failures in AggregateException, including
                // cancellation after the two-second timeout.
                LogManager.Instance.Write("[" + methodName + "] AggregateException");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("[" + methodName + "] Exception : " + ex);
            }

            // isCompleted is true only when a response arrived with Success status. A null
            // response, an error status or a caught exception all raise the event, and the default
            // is returned.
            if (!isCompleted)
            {
                CommunicationFailed?.Invoke(this, new EventArgs());
            }
            LogManager.Instance.Write("[" + methodName + "] Completed");
            return returnValue;
        }

        private AppServiceResponse SendMessage(ValueSet requestMessage)
        {
            AppServiceResponse response = null;
            // When a connection exists but its status is not Success, null is returned without a
            // log entry.
            if (_appServiceConnection != null)
            {
                if (AppServiceStatus == AppServiceConnectionStatus.Success)
                {
                    // The token cancels after 2000 ms, and task.Result blocks the calling thread
                    // until a reply arrives or cancellation occurs.
                    using (var cts = new CancellationTokenSource(2000))
                    {
                        var task = _appServiceConnection.SendMessageAsync(requestMessage).AsTask(cts.Token);
                        response = task.Result;
                    }
                }
            }
            else
            {
                LogManager.Instance.Write("App Service is not running.");
            }

            return response;
        }

        /// <summary>
        /// Repeated calls only reset the status, because after the first call the connection is
        /// already null.
        /// </summary>
        public void StopAppService()
        {
            LogManager.Instance.Write("In");
            AppServiceStatus = AppServiceConnectionStatus.Unknown;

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
        #endregion App Service Methods

        #region Event Handlers

        /// <summary>
        /// App Service 연결에 따른 수신 메시지 처리
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private async void _appServiceConnection_RequestReceived(
            Windows.ApplicationModel.AppService.AppServiceConnection sender,
            AppServiceRequestReceivedEventArgs args)
        {
            try
            {
                // The incoming ValueSet is matched against the registered instances, and the
                // result is sent back as the reply. Exceptions are caught here because this
                // handler is async void.
                var message = new MessageContainer(args.Request.Message, _instances);

                if (message != null)
                {
                    var returnMessage = message.InvokeMethodReturnValueSet();
                    var sendResult = await args.Request.SendResponseAsync(returnMessage);
                    LogManager.Instance.Write(message.MethodName + " Response Status : " + sendResult.ToString());

                    message = null;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// The connection and AppServiceStatus are left unchanged here; the close is only logged
        /// and forwarded to subscribers.
        /// </summary>
        private void _appServiceConnection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            LogManager.Instance.Write("Service Closed. Status = " + args.Status.ToString());
            ChannelClosed?.Invoke(this, args);
        }
        #endregion Event Handlers
    }

}
