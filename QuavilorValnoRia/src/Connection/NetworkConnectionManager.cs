/*
 * Decides whether the app can count on network access, turning on the Wi-Fi radio when nothing is
 * connected. The result is true when a connected profile exists, when the Wi-Fi radio is already
 * on, or after it is switched on with radio access permitted. It is false with no Wi-Fi radio,
 * with denied access, or on any exception, which is logged.
 */
using System;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Devices.Radios;

namespace Quavilor.ValnoRia.Connection
{
    public class NetworkConnectionManager
    {
        private static NetworkConnectionManager _instance;
        /// <summary>
        /// Creates one shared instance on first access; there is no locking around the null check.
        /// </summary>
        public static NetworkConnectionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NetworkConnectionManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Enable Wi-Fi if there is no internet connectivity then enable Wi-Fi
        /// </summary>
        public async Task<bool> EnsureNetworkAvailable()
        {
            bool bRetVal = false;

            try
            {
                ConnectionProfileFilter filter = new ConnectionProfileFilter();
                // Restricts the query to profiles that are currently connected; no other filter
                // criteria are set.
                filter.IsConnected = true;

                var networks = await NetworkInformation.FindConnectionProfilesAsync(filter);

                // Return if already connected to any network.
                if (networks.Count > 0)
                {
                    bRetVal = true;
                    return bRetVal;
                }

                bool bExists = await RadioController.IsWiFiAvailable();

                if (bExists)
                {
                    bool bWiFiOn = await RadioController.IsWiFiOn();

                    if (bWiFiOn)
                    {
                        bRetVal = true;
                    }
                    else
                    {
                        bool radioAllowed = await RadioController.IsRadioAccessAllowed();

                        //Return false if WiFi radio access is not allowed.
                        if (radioAllowed)
                        {
                            // Here true means the radio was switched on, not that a connection has
                            // been made yet.
                            await RadioController.TurnOnWiFi();
                            bRetVal = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return bRetVal;
        }
    }
}
