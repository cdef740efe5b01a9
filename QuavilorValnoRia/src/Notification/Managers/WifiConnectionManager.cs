/*
 * Joins a Wi-Fi network by writing a WLAN profile for the given SSID and connecting through the
 * first interface that is not NotReady, and later deletes that profile on disconnect. A single
 * lazily created instance holds the connection flag, the last joined SSID and a disconnect-request
 * flag. Connect sets IsConnected and the SSID only after the interface reports Connected, and
 * Disconnect acts only while IsConnected is true. Because the profile is named after the SSID,
 * Disconnect finds and removes it by that same string.
 */
using Quavilor.Devices.WiFi;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Managers
{
    class WifiConnectionManager
    {
        static WifiConnectionManager _instance;
        /// <summary>
        /// Created on first access and reused after that; the private constructor keeps other code
        /// from making a second instance.
        /// </summary>
        public static WifiConnectionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WifiConnectionManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Set to true by Connect on success and cleared by Disconnect before it tries to delete
        /// the profile; callers can also set it directly.
        /// </summary>
        public bool IsConnected { get => _isConnected; set => _isConnected = value; }

        bool _isConnected;

        /// <summary>
        /// SSID of the last successful Connect; Disconnect does not clear it.
        /// </summary>
        string _ssid;

        /// <summary>
        /// Set by Disconnect and reset at the start of each Connect.
        /// </summary>
        bool _needDisconnect = false;

        private WifiConnectionManager() { }


        /// <summary>
        /// Hex-encodes the UTF-8 bytes with no separators, e.g. "AB" gives bytes 0x41 0x42,
        /// BitConverter yields "41-42", and removing the dashes leaves "4142"; on any exception it
        /// logs and returns an empty string.
        /// </summary>
        static string StringToHex(string str)
        { 
            try
            {
                return BitConverter.ToString(Encoding.UTF8.GetBytes(str)).Replace("-", "");
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + str + ", " + e.Message);
            }

            return "";
        }

        /// <summary>
        /// UTF-8 uses one byte only for characters 0 to 127, so the byte count equals the character
        /// count exactly when every character is ASCII: "Cafe" is 4 bytes for 4 chars (true),
        /// "Café" is 5 bytes for 4 chars (false).
        /// </summary>
        static bool IsASCII(string value)
        {
            return Encoding.UTF8.GetByteCount(value) == value.Length;
        }

        /// <summary>
        /// Returns true only when ConnectSynchronously succeeds and, 200 ms later, the interface
        /// state is Connected; every other path, including having no usable interface, returns
        /// false.
        /// </summary>
        public async Task<bool> Connect(string ssid, string bssid, string password)
        {
            _needDisconnect = false;

            LogManager.Instance.Write("SSID : " + ssid + ", BSSID : " + bssid);
            if (_needDisconnect)
            {
                return false;
            }

            using (var client = new WlanClient())
            {
                LogManager.Instance.Write(string.Format("WLAN Interface count : {0}", client.Interfaces.Count()));

                // At most one interface is tried, since both failure branches break out of the
                // loop and success returns.
                foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                {
                    LogManager.Instance.Write(string.Format("InterfaceName : {0}, InterfaceDescription : {1}, InterfaceState : {2}", wlanIface.InterfaceName, wlanIface.InterfaceDescription, wlanIface.InterfaceState));

                    if (wlanIface.InterfaceState != Wlan.WlanInterfaceState.NotReady)
                    {
                        string profileName = ssid;

                        byte[] b = null;
                        if (IsASCII(profileName))
                        {
                            b = Encoding.ASCII.GetBytes(profileName);
                        }
                        else
                        {
                            b = Encoding.UTF8.GetBytes(profileName);
                        }

                        // The hex form of the SSID bytes, e.g. "Home" gives 48 6F 6D 65 and then
                        // "486F6D65", fills the profile's hex SSID element so non-ASCII names
                        // match byte for byte.
                        string mac = BitConverter.ToString(b).Replace("-", string.Empty);

                        LogManager.Instance.Write("mac : " + mac);


                        // WPA2 personal profile with AES and the password as an unprotected
                        // passphrase; name and password pass through SecurityElement.Escape so
                        // characters such as & or < keep the XML well formed.
                        string ProfileXml = string.Format("<?xml version=\"1.0\"?>" +
                                                            "<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">" +
                                                                    "<name>{0}</name>" +
                                                                    "<SSIDConfig><SSID><hex>{1}</hex><name>{0}</name></SSID><nonBroadcast>false</nonBroadcast></SSIDConfig>" +
                                                                    "<connectionType>ESS</connectionType>" +
                                                                    "<connectionMode>manual</connectionMode>" +
                                                                    "<MSM><security><authEncryption>" +
                                                                                "<authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX>" +
                                                                                "</authEncryption>" +
                                                                                "<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{2}</keyMaterial></sharedKey>" +
                                                                                "</security>" +
                                                                    "</MSM></WLANProfile>", SecurityElement.Escape(profileName), mac, SecurityElement.Escape(password));

                        // Open-network variant with no shared key, chosen when the password is
                        // null or empty, with MAC randomization turned off.
                        string ProfileXmlForOpen = string.Format("<?xml version=\"1.0\"?>\r\n<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">\r\n\t<name>{0}</name>\r\n\t<SSIDConfig>\r\n\t\t<SSID>\r\n\t\t\t<hex>{1}</hex>\r\n\t\t\t<name>{0}</name>\r\n\t\t</SSID>\r\n\t</SSIDConfig>\r\n\t<connectionType>ESS</connectionType>\r\n\t<connectionMode>manual</connectionMode>\r\n\t<MSM>\r\n\t\t<security>\r\n\t\t\t<authEncryption>\r\n\t\t\t\t<authentication>open</authentication>\r\n\t\t\t\t<encryption>none</encryption>\r\n\t\t\t\t<useOneX>false</useOneX>\r\n\t\t\t</authEncryption>\r\n\t\t</security>\r\n\t</MSM>\r\n\t<MacRandomization xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v3\">\r\n\t\t<enableRandomization>false</enableRandomization>\r\n\t</MacRandomization>\r\n</WLANProfile>\r\n", SecurityElement.Escape(profileName), mac);

                        // The profile is named after the SSID, which is the name
                        // ConnectSynchronously and DeleteProfile use below; the reason code is
                        // only logged, not checked.
                        var wlanReasonCode = wlanIface.SetProfile(Wlan.WlanProfileFlags.AllUser, string.IsNullOrEmpty(password) ? ProfileXmlForOpen : ProfileXml, true);

                        LogManager.Instance.Write(string.Format("SetProfile wlanReasonCode : {0}", wlanReasonCode));

                        // Waits up to 10000 ms for the connection result.
                        if (wlanIface.ConnectSynchronously(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Any,
                                                    profileName, 10000))
                        {
                            await Task.Delay(200);
                            LogManager.Instance.Write(string.Format("ConnectSynchronously true. state : {0}", wlanIface.InterfaceState));

                            // A profile that connected but did not reach Connected after the pause
                            // is removed before giving up.
                            if (wlanIface.InterfaceState != Wlan.WlanInterfaceState.Connected)
                            {
                                wlanIface.DeleteProfile(profileName);
                                break;
                            }

                            // Reached only on a confirmed connection; these fields tell Disconnect
                            // there is a profile to remove.
                            _ssid = ssid;
                            IsConnected = true;
                            return true;
                        }
                        else
                        {
                            // Failed attempt: remove the profile just written and stop trying.
                            wlanIface.DeleteProfile(profileName);
                            break;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Records a disconnect request and, if a connection is recorded, clears the flag first and
        /// then deletes the matching profile; WLAN exceptions are logged and swallowed, so
        /// IsConnected stays false even when deletion fails.
        /// </summary>
        public async Task Disconnect(string ssid)
        {
            _needDisconnect = true;

            if (IsConnected)
            {
                IsConnected = false;

                try
                {
                    // A null or empty ssid only clears IsConnected and leaves every profile in
                    // place.
                    if (!string.IsNullOrEmpty(ssid))
                    {
                        LogManager.Instance.Write("");

                        using (var client = new WlanClient())
                        {
                            // Deletes only when the first connected interface's current profile
                            // name equals ssid, which holds for a profile made by Connect since it
                            // is named after the SSID.
                            var wlanIface = client.Interfaces.FirstOrDefault(x => x.InterfaceState == Wlan.WlanInterfaceState.Connected);
                            if (wlanIface != null &&
                                wlanIface.CurrentConnection.isState == Wlan.WlanInterfaceState.Connected &&
                                wlanIface.CurrentConnection.profileName == ssid)
                            {
                                wlanIface.DeleteProfile(ssid);
                                LogManager.Instance.Write("the profile of '" + ssid + "' is deleted");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.Instance.Write("Exception : " + e.Message);
                }
            }
        }

    }

}
