using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Windows.Foundation.Collections;

namespace Quavilor.Tests.Notification
{
    /// <summary>
    /// The store app and the phone together, as a notification session starts: the phone is authenticated (device with
    /// its session key in the settings), the store app calls StartService, the PC connects to the phone, the phone
    /// answers the handshake and the store app gets the session infos. Dispose stops the service.
    /// </summary>
    internal sealed class PhoneSession : IDisposable
    {
        private PhoneSession(Phone phone, StoreApp storeApp)
        {
            Phone = phone;
            StoreApp = storeApp;
        }

        public Phone Phone { get; }

        public StoreApp StoreApp { get; }

        /// <summary>The session infos of the NotificationSessionInfosUpdated callback that the handshake reply gave.</summary>
        public List<NotificationSessionInfo> Infos { get; private set; }

        public static async Task<PhoneSession> StartAsync(bool overTcp = false)
        {
            var key = Phone.NewSessionKey();
            var phone = overTcp ? Phone.ListenOverTcp(key) : Phone.ListenOverBluetooth(key);
            var storeApp = await StoreApp.ConnectAsync();
            var session = new PhoneSession(phone, storeApp);
            try
            {
                storeApp.Call("StartService");
                if (!phone.WaitForConnection()) throw new TimeoutException("The PC did not connect to the phone.");
                // StartService joins the store app's callbacks only once its session has connected: the phone answers
                // the handshake again until the store app hears of it.
                for (int i = 0; i < 10 && session.Infos == null; i++)
                {
                    session.Infos = session.Handshake(timeoutMilliseconds: 500);
                }
                if (session.Infos == null) throw new TimeoutException("No session infos after the handshake.");
                // The session's start clears the notifications of the last one: its update goes by before the test's own.
                while (storeApp.WaitForCallback("NotificationDataUpdated", 400) != null)
                {
                }
            }
            catch (Exception)
            {
                session.Dispose();
                throw;
            }
            return session;
        }

        /// <summary>The phone's handshake reply; gives the session infos the store app is called back with.</summary>
        public List<NotificationSessionInfo> Handshake(int version = 11, int timeoutMilliseconds = 15000)
        {
            Phone.Send(new FlowMessage { Cmd = "RecvHandshakeCommand", Body = new FlowMessageBody(), ProtocolVersion = version });
            return SessionInfos(StoreApp.WaitForCallback("NotificationSessionInfosUpdated", timeoutMilliseconds));
        }

        public static List<NotificationSessionInfo> SessionInfos(ValueSet callback)
        {
            return callback == null ? null : JsonDataSerializer.Deserialize<List<NotificationSessionInfo>>((string)StoreApp.Parameter(callback, 0));
        }

        /// <summary>Polls until the condition holds (a void call of the store app runs on its own) or the time is up.</summary>
        public static async Task<bool> Until(Func<bool> condition, int timeoutMilliseconds = 15000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                if (DateTime.Now > deadline) return false;
                await Task.Delay(20);
            }
            return true;
        }

        public static async Task<bool> UntilAsync(Func<Task<bool>> condition, int timeoutMilliseconds = 15000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!await condition())
            {
                if (DateTime.Now > deadline) return false;
                await Task.Delay(20);
            }
            return true;
        }

        public void Dispose()
        {
            try
            {
                StoreApp.Call("StopService");
                // StopService runs on its own: wait until the session is gone before the next test starts one.
                Until(() => !global::Quavilor.ValnoRia.Notification.Managers.FlowSessionManager.Instance.IsNotificationSessionStarted()).Wait();
                Task.Delay(300).Wait();
            }
            finally
            {
                StoreApp.Dispose();
                Phone.Dispose();
            }
        }
    }
}
