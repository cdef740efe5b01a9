/*
 * Gets and stores push credentials, then sends a push request to the push server for the device
 * being connected to. Push is the entry point. It records the local and remote device ids.
 * RequestSMPPush then picks auth headers by the stored token type. When no FCM server key or SPP
 * secret is stored, it fetches them from the policy server through GetPushServerKey. It posts a
 * body built from the stored token. All state lives in PushInfo entries keyed by device id in
 * AuthenticationLocalSettings.PushInfos. GetCurrentPushInfo picks the entry, every setter writes
 * it back through UpdatePushInfo, and tokens and keys are stored in protected form and unprotected
 * on read.
 */
using Newtonsoft.Json;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Network;
using Quavilor.ValnoRia.Authentication.Protocol;
using Quavilor.Security.Cryptography;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public class SMPHelper
    {
        /// <summary>
        /// Push sets these two ids on every call, and they are shared by all callers.
        /// GetRemoteDevicePushInfo and the request body read them, so they hold whatever the last
        /// Push call passed in.
        /// </summary>
        public static string LocalDeviceId { get; private set; }
        public static string RemoteDeviceId { get; private set; }

        #region Push Server Key
        const string HTTPPostMethod = "POST";
        const string ApplicationJsonContentType = "application/json";
        /// <summary>
        /// Policy entry names whose values TryStoreKeys saves as the FCM server key and the SPP
        /// secret.
        /// </summary>
        const string FCMServerName = "fcm_server";
        const string SPPSecretName = "spp_secret";

        const string GetPushServerKeyUrl = "https://policy.example/policy/v1/service?country=KOR";

        const string GetPushServerKeyAppIdHeaderName = "x-sc-app-id";
        const string GetPushServerKeyAppId = "<POLICY_APP_ID>";

        const string GetPushServerKeyRequestServiceName = "AutoConnection";


        /// <summary>
        /// Posts a JSON body naming the single service, with the app id header, and returns the raw
        /// response. The caller owns the response and disposes it. Exceptions from the request
        /// propagate to GetPushServerKey, which logs them.
        /// </summary>
        static async Task<WebResponse> RequestPushServerKey()
        {
            WebRequest request = HtmlParser.BuildRequest(GetPushServerKeyUrl, HTTPPostMethod);
            request.ContentType = ApplicationJsonContentType;

            request.Headers[GetPushServerKeyAppIdHeaderName] = GetPushServerKeyAppId;

            PolicyServerKeyRequestBody serviceKeyRequestBody = new PolicyServerKeyRequestBody(new[] { GetPushServerKeyRequestServiceName }.ToList());

            byte[] svcBytes = Encoding.UTF8.GetBytes(serviceKeyRequestBody.ToJson());

            using (Stream stream = await request.GetRequestStreamAsync())
            {
                await stream.WriteAsync(svcBytes, 0, svcBytes.Length);
            }

            var reponse = await request.GetResponseAsync();

            return reponse;
        }

        /// <summary>
        /// Reads the whole body. An empty body gives null, which TryStoreKeys treats as failure.
        /// </summary>
        static PolicyServerKeyResponseBody GetPolicyServerKeyResponseBody(WebResponse response)
		{
            string responseString = string.Empty;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                responseString = sr.ReadToEnd();
            }

            if (string.IsNullOrEmpty(responseString))
            {
                return null;
            }

            return PolicyServerKeyResponseBody.FromJsonString(responseString);
        }

        /// <summary>
        /// Only the first service is read. Each value that is found is stored on its own, but the
        /// result is true only when both are present. For example, a response with fcm_server but
        /// no spp_secret stores the FCM key and still returns false.
        /// </summary>
        static async Task<bool> TryStoreKeys(PolicyServerKeyResponseBody policyServerKeyResponse)
		{
            if (policyServerKeyResponse?.Services == null)
            {
                return false;
            }

            if (policyServerKeyResponse.Services.Count == 0)
            {
                return false;
            }

            PolicyServerService service = policyServerKeyResponse.Services[0];

            string fcmServerKey = service.Policy.FirstOrDefault(x => x.Name == FCMServerName)?.Value;
            string sppSecret = service.Policy.FirstOrDefault(x => x.Name == SPPSecretName)?.Value;

            await SetFcmServerKey(fcmServerKey);
            await SetSppSecret(sppSecret);

            if (!string.IsNullOrEmpty(fcmServerKey) 
                && !string.IsNullOrEmpty(sppSecret))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fetches and stores both push server keys. A non-200 status or any exception is logged
        /// and gives false, so callers never see a throw from here.
        /// </summary>
        static async Task<bool> GetPushServerKey()
		{
            bool isSuccess = false;

            try
            {
                using (var response = await RequestPushServerKey())
                {
                    var statusCode = ((HttpWebResponse)response).StatusCode;
                    LogManager.Instance.Write($"Response : {statusCode}");

                    if (statusCode != HttpStatusCode.OK)
                    {
                        return false;
                    }

                    var policyServerKeyResponse = GetPolicyServerKeyResponseBody(response);
                    isSuccess = await TryStoreKeys(policyServerKeyResponse);

                    return isSuccess;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return isSuccess;
        }
        #endregion Push Server Key

        #region Push Token
        private const string SMPServerUrl = "https://push.example/push";

        // common header
        const string SMPAppIdHeaderName = "aid";
        const string SMPAppId = "<SMP_APP_ID>";

        // FCM
        const string SMPFcmKeyHeaderName = "fcmKey";

        // SPP
        const string SMPSppAppIdHeaderName = "appID";
        const string SMPSppAppId = "<SPP_APP_ID>";
        const string SMPSppAppSecretHeaderName = "appSecret";

        /// <summary>
        /// Changes only the token type on the current entry and writes it back. When there is no
        /// current device, nothing is stored.
        /// </summary>
        public static void SetSmpPushTokenType(SMPTokenType smpTokenType)
		{
            LogManager.Instance.Write("(+)");

            PushInfo currentPushInfo = GetCurrentPushInfo();
            if (currentPushInfo == null)
            {
                return;
            }

            LogManager.Instance.Write("Set SmpPushTokenType");

            currentPushInfo.SmpPushTokenType = smpTokenType;

            UpdatePushInfo(currentPushInfo);
        }

        /// <summary>
        /// An empty token is ignored, so this method never clears an existing token. The token is
        /// stored protected with the LOCAL=user descriptor and is unprotected again in
        /// GetSMPPushRequestBody.
        /// </summary>
        public static async Task SetSmpPushToken(string smpPushToken)
        {
            LogManager.Instance.Write("(+)");

            if (string.IsNullOrEmpty(smpPushToken))
            {
                return;
            }

            PushInfo pushInfo = GetCurrentPushInfo();
            if (pushInfo == null)
            {
                return;
            }

            LogManager.Instance.Write("Set SmpPushToken");

            smpPushToken = await DataProtection.ProtectStringAsync(smpPushToken, "LOCAL=user");

            pushInfo.SmpPushToken = smpPushToken;

            UpdatePushInfo(pushInfo);
        }

        #region Additional Header
        /// <summary>
        /// Stores the key in protected form, the same way as the push token. Empty input or no
        /// current device leaves the stored key unchanged.
        /// </summary>
        static async Task SetFcmServerKey(string fcmServerKey)
		{
            if (string.IsNullOrEmpty(fcmServerKey))
            {
                return;
            }

            LogManager.Instance.Write("Received FCM Server Key!!");

            PushInfo pushInfo = GetCurrentPushInfo();
            if (pushInfo == null)
            {
                return;
            }

            LogManager.Instance.Write("Set FcmServerKey");

            fcmServerKey = await DataProtection.ProtectStringAsync(fcmServerKey, "LOCAL=user");

            pushInfo.FcmServerKey = fcmServerKey;

            UpdatePushInfo(pushInfo);
        }

        /// <summary>
        /// Same flow as SetFcmServerKey, for the secret that GetSppSecret reads back.
        /// </summary>
        static async Task SetSppSecret(string sppSecret)
        {
            if (string.IsNullOrEmpty(sppSecret))
            {
                return;
            }

            LogManager.Instance.Write("Received SPP Secret!!");

            PushInfo pushInfo = GetCurrentPushInfo();
            if (pushInfo == null)
            {
                return;
            }

            LogManager.Instance.Write("Set FcmServerKey");

            sppSecret = await DataProtection.ProtectStringAsync(sppSecret, "LOCAL=user");

            pushInfo.SppSecret = sppSecret;

            UpdatePushInfo(pushInfo);
        }

        /// <summary>
        /// Returns the stored key, unprotected. When none is stored, it fetches from the policy
        /// server and reads the stored value back only if that fetch got both values. A fetch here
        /// also stores the SPP secret, so a later GetSppSecret finds it already stored. A null or
        /// empty result means no key could be obtained.
        /// </summary>
        static async Task<string> GetFcmServerKey()
        {
            var fcmServerKey = GetCurrentPushInfo()?.FcmServerKey;
            if (string.IsNullOrEmpty(fcmServerKey))
            {
                if (await GetPushServerKey())
				{
                    fcmServerKey = await DataProtection.UnprotectStringAsync(GetCurrentPushInfo()?.FcmServerKey);
                }
            }
            else
            {
                fcmServerKey = await DataProtection.UnprotectStringAsync(fcmServerKey);
            }

            return fcmServerKey;
        }

        /// <summary>
        /// Mirrors GetFcmServerKey for the SPP secret, including the fetch on first use.
        /// </summary>
        static async Task<string> GetSppSecret()
        {
            var sppSecret = GetCurrentPushInfo()?.SppSecret;
            if (string.IsNullOrEmpty(sppSecret))
            {
                if (await GetPushServerKey())
                {
                    sppSecret = await DataProtection.UnprotectStringAsync(GetCurrentPushInfo()?.SppSecret);
                }
            }
            else
            {
                sppSecret = await DataProtection.UnprotectStringAsync(sppSecret);
            }

            return sppSecret;
        }
        #endregion Additional Header

        /// <summary>
        /// Builds the body from the current entry's unprotected token and LocalDeviceId, so it
        /// depends on Push having set that id first. A missing entry, or a token type other than
        /// FCM or SPP, gives an empty body.
        /// </summary>
        static async Task<SMPPushRequestBody> GetSMPPushRequestBody()
        {
            SMPPushRequestBody smpPushRequest = new SMPPushRequestBody();

            var pushInfo = GetCurrentPushInfo();
            if (pushInfo != null)
            {
                var smpPushToken = await DataProtection.UnprotectStringAsync(pushInfo.SmpPushToken);

                switch (pushInfo.SmpPushTokenType)
                {
                    case SMPTokenType.FCM:
                        smpPushRequest.SetFcmData(smpPushToken, FcmPriorityType.High, LocalDeviceId, 0);
                        break;

                    case SMPTokenType.SPP:
                        smpPushRequest.SetSppData(smpPushToken, LocalDeviceId, 0);
                        break;
                }
            }

            return smpPushRequest;
        }

        /// <summary>
        /// Adds auth headers by token type: FCM sends the server key, and SPP sends its app id and
        /// secret. If the needed credential can't be obtained, it returns null before anything is
        /// posted, and Push reports that as failure. Value is read without a null check; Push calls
        /// this only after confirming that a current entry with a token exists.
        /// </summary>
        static async Task<WebResponse> RequestSMPPush()
        {
            var smpTokenType = GetCurrentPushInfo()?.SmpPushTokenType;

            WebRequest request = HtmlParser.BuildRequest(SMPServerUrl, HTTPPostMethod);
            request.ContentType = ApplicationJsonContentType;

            request.Headers[SMPAppIdHeaderName] = SMPAppId;

            switch (smpTokenType.Value)
            {
                case SMPTokenType.FCM:
                    var fcmServerKey = await GetFcmServerKey();
                    if(string.IsNullOrEmpty(fcmServerKey))
					{
                        LogManager.Instance.Write("There is no FCM Server Key");
                        return null;
                    }
                    request.Headers[SMPFcmKeyHeaderName] = fcmServerKey;
                    break;

                case SMPTokenType.SPP:
                    var sppSecret = await GetSppSecret();
                    if (string.IsNullOrEmpty(sppSecret))
                    {
                        LogManager.Instance.Write("There is no SPP Secret");
                        return null;
                    }
                    request.Headers[SMPSppAppIdHeaderName] = SMPSppAppId;
                    request.Headers[SMPSppAppSecretHeaderName] = sppSecret;
                    break;
            }

            SMPPushRequestBody smpPushRequest = await GetSMPPushRequestBody();
            byte[] fcmBytes = Encoding.UTF8.GetBytes(smpPushRequest.ToJson());

            using (Stream stream = await request.GetRequestStreamAsync())
            {
                await stream.WriteAsync(fcmBytes, 0, fcmBytes.Length);
            }

            var reponse = await request.GetResponseAsync();

            return reponse;
        }        
        
        /// <summary>
        /// Same empty-body rule as GetPolicyServerKeyResponseBody.
        /// </summary>
        static SMPPushResponseBody GetSMPPushResponseBody(WebResponse response)
		{
            string responseString = string.Empty;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                responseString = sr.ReadToEnd();
            }

            if (string.IsNullOrEmpty(responseString))
            {
                return null;
            }

            return SMPPushResponseBody.FromJsonString(responseString);
        }

        /// <summary>
        /// Push calls this for every non-null response, whatever the status. It logs the FCM and
        /// SPP results that the body carries.
        /// </summary>
        static void WriteRequestPushSuccessLog(WebResponse response)
		{
            if (response == null)
            {
                return;
            }

            SMPPushResponseBody smpPushResponse = GetSMPPushResponseBody(response);

            if (smpPushResponse?.FCM != null)
            {
                LogManager.Instance.Write($"FCM Response : {smpPushResponse.FCM.Code}, {smpPushResponse.FCM.Message}");
            }

            if (smpPushResponse?.SPP != null)
            {
                LogManager.Instance.Write($"SPP Response : {smpPushResponse.SPP.Code}, {smpPushResponse.SPP.Message}");
            }
        }

        /// <summary>
        /// Handles the response attached to a WebException. That response is null when no HTTP
        /// response arrived, such as on a connection failure, and then nothing is logged. Otherwise
        /// it logs the status and the body's top-level code and message.
        /// </summary>
        static void WriteRequestPushFailureLog(WebResponse response)
        {
            if (response == null)
            {
                return;
            }

            LogManager.Instance.Write($"Response : {((HttpWebResponse)response).StatusCode}");

            SMPPushResponseBody smpPushResponse = GetSMPPushResponseBody(response);

            LogManager.Instance.Write($"Code : {smpPushResponse?.Code}, Message : {smpPushResponse?.Message}");
        }

        /// <summary>
        /// The ids are stored before anything else because the current-entry lookup and the request
        /// body both read them. Returns true only for an HTTP 200 response. A missing token, a
        /// missing credential, any exception or any other status gives false.
        /// </summary>
        public static async Task<bool> Push(string localDeviceId, string remoteDeviceId)
		{
            bool isSuccess = false;

            LocalDeviceId = localDeviceId;
            RemoteDeviceId = remoteDeviceId;

            if (string.IsNullOrEmpty(GetCurrentPushInfo()?.SmpPushToken))
            {
                return false;
            }

            try
            {
                using (var response = await RequestSMPPush())
                {
                    // RequestSMPPush returns null when no credential was found. A null resource in
                    // a using block is allowed and is simply not disposed.
                    if (response != null && ((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                    {
                        isSuccess = true;
                    }

                    WriteRequestPushSuccessLog(response);

                    return isSuccess;
                }
            }
            catch (WebException webEx)
            {
                WriteRequestPushFailureLog(webEx.Response);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }

            return isSuccess;
        }
        #endregion Push Token

        #region Utility
        /// <summary>
        /// Prefers the authenticated device's entry. The remote device id set by Push is used only
        /// when no device is authenticated, because GetConnectedDevicePushInfo never returns null
        /// while one is. The result may be a new PushInfo that is not yet stored; it is saved only
        /// when a setter calls UpdatePushInfo.
        /// </summary>
        public static PushInfo GetCurrentPushInfo()
		{
            var pushInfo = GetConnectedDevicePushInfo();
            if (pushInfo == null)
            {
                pushInfo = GetRemoteDevicePushInfo();
            }

            return pushInfo;
        }

        static PushInfo GetConnectedDevicePushInfo()
        {
            if (AuthenticationLocalSettings.AuthenticatedDevice != null)
            {
                // When the list has no entry for the device, a fresh PushInfo holding only the id
                // is returned. For example, a first SetSmpPushTokenType call creates the stored
                // entry through UpdatePushInfo.
                var pushInfo = AuthenticationLocalSettings.PushInfos?.FirstOrDefault(x => x.DeviceId == AuthenticationLocalSettings.AuthenticatedDevice.DeviceId);
                if (pushInfo != null)
				{
                    return pushInfo;
                }

                return new PushInfo(AuthenticationLocalSettings.AuthenticatedDevice.DeviceId);
            }

            return null;
        }

        static PushInfo GetRemoteDevicePushInfo()
        {
            // An empty RemoteDeviceId means there is no remote device to fall back to, so the
            // result is null.
            if (!string.IsNullOrEmpty(RemoteDeviceId))
            {
                var pushInfo = AuthenticationLocalSettings.PushInfos?.FirstOrDefault(x => x.DeviceId == RemoteDeviceId);
                if(pushInfo != null)
                {
                    return pushInfo;
                }

                return new PushInfo(RemoteDeviceId);
            }

            return null;
        }        
        
        /// <summary>
        /// Keeps at most one entry per DeviceId by removing the old entry before adding the new
        /// one, which moves that device to the end of the list. The list is then assigned back so
        /// the settings property's setter receives it.
        /// </summary>
        public static void UpdatePushInfo(PushInfo pushInfo)
        {
            var pushInfos = AuthenticationLocalSettings.PushInfos;

            PushInfo existData = pushInfos?.FirstOrDefault(x => x.DeviceId == pushInfo.DeviceId);
            if (existData == null)
            {
                pushInfos.Add(pushInfo);
            }
            else
            {
                pushInfos.Remove(existData);
                pushInfos.Add(pushInfo);
            }

            AuthenticationLocalSettings.PushInfos = pushInfos;
        }

        /// <summary>
        /// An empty id, or an id with no matching entry, does nothing, and the setting is not
        /// rewritten.
        /// </summary>
        public static void RemovePushInfo(string remoteDeviceId)
        {
            if (!string.IsNullOrEmpty(remoteDeviceId))
            {
                var pushInfos = AuthenticationLocalSettings.PushInfos;

                PushInfo pushInfo = pushInfos?.FirstOrDefault(x => x.DeviceId == remoteDeviceId);
                if (pushInfo != null)
                {
                    pushInfos.Remove(pushInfo);

                    AuthenticationLocalSettings.PushInfos = pushInfos;
                }
            }
        }

        #endregion Utility
    }
}
