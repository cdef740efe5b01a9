/*
 * Keeps a lazily created shared instance whose EnsureNetworkAvailable reports whether networking
 * can be used. A connected profile counts as success. If there is none, Wi-Fi radio checks decide:
 * a radio that is on counts, and a radio that is off is turned on when radio access is allowed.
 */
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Connection;
using Quavilor.Devices.Radios;
using System;

namespace Quavilor.ValnoRia.Connection
{
    public class NetworkConnectionManager
    {
        private static NetworkConnectionManager _instance;
        public static NetworkConnectionManager Instance
        {
            get
            {
                // The instance is created on first access and reused on every later access.
                if (_instance == null)
                {
                    _instance = new NetworkConnectionManager();
                }
                return _instance;
            }
        }

        public async Task<bool> EnsureNetworkAvailable()
        {
            bool isSucceeded = false;
            try
            {
                var profiles = await NetworkInformation.FindConnectionProfilesAsync(new ConnectionProfileFilter()
                {
                    IsConnected = true
                });

                // Any connected profile is enough, whatever its network type.
                if (profiles.Count > 0)
                {
                    isSucceeded = true;
                }
                else if (await RadioController.IsWiFiAvailable())
                {
                    if (await RadioController.IsWiFiOn())
                    {
                        isSucceeded = true;
                    }
                    else if (await RadioController.IsRadioAccessAllowed())
                    {
                        // Success is reported once TurnOnWiFi returns, without waiting for a
                        // connection profile to appear.
                        await RadioController.TurnOnWiFi();
                        isSucceeded = true;
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception leaves isSucceeded at its current value, which is false on every
                // throwing step here.
                LogManager.Instance.Write($"Exception : {exception.Message}");
            }

            return isSucceeded;
        }
    }
}
