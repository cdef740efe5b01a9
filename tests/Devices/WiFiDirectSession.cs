using System;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.Tests.Devices
{
    /// <summary>
    /// A notification session whose connection type is Wi-Fi Direct (the phone reached by TCP at 127.0.0.1, as
    /// PhoneSession's Wi-Fi session is), started and stopped by the store app as PhoneSession does it.
    /// </summary>
    internal sealed class WiFiDirectSession : IDisposable
    {
        private WiFiDirectSession(Phone phone, StoreApp storeApp)
        {
            Phone = phone;
            StoreApp = storeApp;
        }

        public Phone Phone { get; }

        public StoreApp StoreApp { get; }

        public static async Task<WiFiDirectSession> StartAsync()
        {
            var phone = Phone.ListenOverTcp(Phone.NewSessionKey(), ValnoRiaConnectionType.WiFiDirect);
            var session = new WiFiDirectSession(phone, await StoreApp.ConnectAsync());
            try
            {
                session.StoreApp.Call("StartService");
                if (!phone.WaitForConnection()) throw new TimeoutException("The PC did not connect to the phone.");
                // The store app's callbacks are joined once the session has connected: the phone answers the
                // handshake until the store app hears of it.
                bool heard = false;
                for (int i = 0; i < 10 && !heard; i++)
                {
                    phone.Send(new FlowMessage { Cmd = "RecvHandshakeCommand", Body = new FlowMessageBody(), ProtocolVersion = 11 });
                    heard = session.StoreApp.WaitForCallback("NotificationSessionInfosUpdated", 500) != null;
                }
                if (!heard) throw new TimeoutException("No session infos after the handshake.");
            }
            catch (Exception)
            {
                session.Dispose();
                throw;
            }
            return session;
        }

        public void Dispose()
        {
            try
            {
                StoreApp.Call("StopService");
                PhoneSession.Until(() => !FlowSessionManager.Instance.IsNotificationSessionStarted()).Wait();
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
