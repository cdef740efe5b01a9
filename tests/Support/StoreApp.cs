using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quavilor.ApplicationModel.AppService;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace Quavilor.Tests.Support
{
    /// <summary>
    /// The store app, played by a test: it hosts the app service that the helper program connects to, joins the
    /// channel to ChildService and CompanionDeviceService as MainWindow does, calls their methods by name as the
    /// store app does, and records the callbacks that the program sends back.
    /// </summary>
    public sealed class StoreApp : IDisposable
    {
        public const string AppServiceName = "quavilor.ixvalor";

        private readonly BlockingCollection<ValueSet> _callbacks = new BlockingCollection<ValueSet>();
        private AppServiceConnection _connection;

        public AppCommunication Channel { get; private set; }

        /// <summary>What the store app answers to a callback; null answers an empty message.</summary>
        public Func<ValueSet, object> CallbackAnswer { get; set; }

        public static async Task<StoreApp> ConnectAsync()
        {
            var storeApp = new StoreApp();
            AppServiceConnection.RegisterAppService(AppServiceName, Package.Current.Id.FamilyName, storeApp.Accept);

            // As MainWindow.InitializeAppCommunication and ConnectAppServiceAsyncIfValnoRiaRunning join it.
            storeApp.Channel = AppCommunication.CreateChannel(AppServiceName, Package.Current.Id.FamilyName);
            storeApp.Channel.AddCallbackInstance(ConnectionManagerService.ChildService.Instance);
            storeApp.Channel.AddCallbackInstance(CompanionDeviceService.CompanionDeviceService.Instance);
            await storeApp.Channel.ConnectAppServiceAsync();
            return storeApp;
        }

        private void Accept(AppServiceConnection connection)
        {
            _connection = connection;
            _connection.RequestReceived += async (sender, args) =>
            {
                var deferral = args.GetDeferral();
                _callbacks.Add(args.Request.Message);
                var answer = new ValueSet();
                if (CallbackAnswer != null)
                {
                    answer.Add("return", CallbackAnswer(args.Request.Message));
                }
                await args.Request.SendResponseAsync(answer);
                deferral.Complete();
            };
        }

        /// <summary>Calls a method of the program by name, as the store app does, and gives its return value.</summary>
        public T Call<T>(string methodName, params object[] parameters)
        {
            var request = new MessageContainer(methodName, parameters);
            var response = _connection.SendMessageAsync(request.ToValueSet()).AsTask(CancellationToken.None).Result;
            return request.ParseResponseMessage(response.Message, default(T));
        }

        public void Call(string methodName, params object[] parameters)
        {
            Call<object>(methodName, parameters);
        }

        /// <summary>Waits for the next callback of that name, skipping others; null when none comes in time.</summary>
        public ValueSet WaitForCallback(string methodName, int timeoutMilliseconds = 15000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            ValueSet message;
            while (_callbacks.TryTake(out message, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
            {
                if (Equals(message["MethodName"], methodName))
                {
                    return message;
                }
            }
            return null;
        }

        /// <summary>A callback's parameter, turned back into its type as the store app reads it.</summary>
        public static object Parameter(ValueSet callback, int index)
        {
            return callback.FirstOrDefault(x => x.Key == "Parameter" + index).Value;
        }

        public void Dispose()
        {
            AppServiceConnection.RegisterAppService(AppServiceName, Package.Current.Id.FamilyName, null);
            Channel?.StopAppService();
        }
    }
}
