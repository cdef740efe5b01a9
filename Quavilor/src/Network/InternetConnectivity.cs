/*
 * Answers connectivity questions for the current machine through static methods, each of which
 * first writes an empty entry to the log. Most of them fetch the profile Windows reports for the
 * internet connection and return false when there is none. IsInternetConnected instead asks
 * System.Net, which reports whether any network is available rather than whether the internet is
 * reachable. The two hotspot methods build a tethering manager from that same profile, read its
 * state, and log and swallow exceptions, so callers only ever get a bool.
 */
using System;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace Quavilor.Network
{
    public sealed class InternetConnectivity
    {
        public static bool HasInternet()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("");

            ConnectionProfile connections = NetworkInformation.GetInternetConnectionProfile();
            // Only the InternetAccess level counts; a profile reporting LocalAccess,
            // ConstrainedInternetAccess or None yields false.
            return (connections != null && connections.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess);
        }

        public static System.Boolean IsInternetConnected()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("");
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }

        public static System.Boolean IsInternetConnectedViaWiFi()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("");

            ConnectionProfile connections = NetworkInformation.GetInternetConnectionProfile();
            // True only when the internet profile itself is a WLAN profile; Wi-Fi that is up while
            // another adapter carries the internet profile still yields false.
            if (connections != null && connections.IsWlanConnectionProfile)
            {
                return true;
            }

            return false;
        }

        public static System.Boolean IsInternetConnectedViaEthernet()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("");
            ConnectionProfile connections = NetworkInformation.GetInternetConnectionProfile();
            // Only the adapter's IANA interface type is compared, so a profile whose adapter
            // reports any value other than 6 yields false.
            if (connections != null && connections.NetworkAdapter.IanaInterfaceType == 6)
            {
                return true;
            }
            return false;
        }

        public static System.Boolean IsInternetConnectedFromProfileName(String profileName)
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("");
            ConnectionProfile connections = NetworkInformation.GetInternetConnectionProfile();
            // Strings compared with == match ordinally and case-sensitively; a null profileName
            // matches only a profile whose name is also null.
            if (connections != null && connections.ProfileName == profileName)
            {
                return true;
            }
            return false;
        }

        public static bool IsMobileHotspotOn()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("");
            try
            {
                ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
                if (connectionProfile != null)
                {
                    NetworkOperatorTetheringManager tetheringManager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(connectionProfile);
                    if (tetheringManager != null)
                    {
                        TetheringOperationalState state = tetheringManager.TetheringOperationalState;
                        // InTransition counts as on, so a hotspot that is starting or stopping
                        // reports true.
                        if (state == TetheringOperationalState.On || state == TetheringOperationalState.InTransition)
                            return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write(ex.Message);
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write(ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Returns true when tethering is already Off or the stop request succeeds; InTransition or
        /// any other non-On state, a missing manager, no internet profile, a failed stop or an
        /// exception all end in false.
        /// </summary>
        public static async Task<bool> StopMobileHotspot()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("");
            bool stopped = false;
            try
            {
                ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
                if (connectionProfile != null)
                {
                    NetworkOperatorTetheringManager tetheringManager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(connectionProfile);
                    if (tetheringManager == null)
                        return false;

                    TetheringOperationalState state = tetheringManager.TetheringOperationalState;
                    if (state == TetheringOperationalState.Off)
                        return true;
                    else if (state != TetheringOperationalState.On)
                        return false;

                    // Only reached in the On state; a non-Success status is logged with its
                    // additional message and the method falls through to return false.
                    NetworkOperatorTetheringOperationResult result = await tetheringManager.StopTetheringAsync();
                    if (result.Status == TetheringOperationStatus.Success)
                        return true;

                    Quavilor.Foundation.Diagnostics.LogManager.Instance.Write(string.Format("Result: {0}, Message: {1}", result.Status, result.AdditionalErrorMessage));
                }
            }
            catch (Exception ex)
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write(ex.Message);
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write(ex.StackTrace);
            }

            return stopped;
        }
    }
}
