using Quavilor.Foundation.Diagnostics;
using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;

namespace Quavilor.Network
{
    /// <summary>
    /// Internet의 연결상태를 확인하는 Wrapper 클래스
    /// </summary>
    public sealed class InternetConnectivity
    {
        /// <summary>
        /// Windows.Networking.Connectivity의 ConnectivityLevel을 확인하여 반환
        /// </summary>
        /// <returns>연결되어 있는 경우 true, 아닌 경우 false</returns>
        public static bool HasInternet()
        {
            LogManager.Instance.Write("");
            var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            // Only InternetAccess counts; LocalAccess or ConstrainedInternetAccess, such as behind
            // a captive portal, gives false.
            return connectionProfile != null && connectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }

        /// <summary>
        /// NetworkInterface.GetIsNetworkAvailable를 확인하여 반환
        /// </summary>
        /// <returns>연결되어 있는 경우 true, 아닌 경우 false</returns>
        public static bool IsInternetConnected()
        {
            LogManager.Instance.Write("");
            // This only reports that some network interface is up, not that the internet is
            // reachable.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// 와이파이로 연결이 되어있는지 확인하여 반환
        /// </summary>
        /// <returns>연결되어 있는 경우 true, 아닌 경우 false</returns>
        public static bool IsInternetConnectedViaWiFi()
        {
            LogManager.Instance.Write("");
            var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            return connectionProfile != null && connectionProfile.IsWlanConnectionProfile;
        }

        /// <summary>
        /// 이더넷으로 연결되어있는지 확인하여 반환
        /// </summary>
        /// <returns>연결되어 있는 경우 true, 아닌 경우 false</returns>
        /// <see cref="https://www.iana.org/assignments/ianaiftype-mib/ianaiftype-mib.xhtml"/>
        public static bool IsInternetConnectedViaEthernet()
        {
            LogManager.Instance.Write("");
            var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            // IANA interface type 6 is ethernetCsmacd. Only the profile currently used for the
            // internet is checked, not other adapters.
            if (connectionProfile != null && connectionProfile.NetworkAdapter.IanaInterfaceType == 6)
            {
                return true; // 6 means Ethernet.
            }
            return false;
        }

        /// <summary>
        /// 프로파일명으로 연결 상태를 확인하여 반환
        /// </summary>
        /// <param name="profileName">확인할 프로파일명</param>
        /// <returns>연결되어 있는 경우 true, 아닌 경우 false</returns>
        public static bool IsInternetConnectedFromProfileName(string profileName)
        {
            LogManager.Instance.Write("");
            var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            // Compared exactly with ordinal case; a null name gives true only if the profile name
            // is also null.
            return connectionProfile != null && connectionProfile.ProfileName == profileName;
        }
    }
}
