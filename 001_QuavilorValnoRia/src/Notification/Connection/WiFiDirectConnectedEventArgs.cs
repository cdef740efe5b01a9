using System;

namespace Quavilor.ValnoRia.Notification.Connection
{
    /// <summary>
    /// Raised when the Wi-Fi Direct link is up; LocalHostName is the PC's address on that link.
    /// </summary>
    public class WiFiDirectConnectedEventArgs : EventArgs
    {
        public string LocalHostName { get; private set; }

        public WiFiDirectConnectedEventArgs(string localHostName)
        {
            LocalHostName = localHostName;
        }
    }
}
