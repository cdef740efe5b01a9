/*
 * Derives a session key as HMAC-SHA256 over the local key, keyed with the remote key, giving 32
 * bytes, or null when either input is null. Swapping the arguments gives a different key, so the
 * argument order must stay fixed for a given pair.
 */
using Windows.Security.Cryptography.Core;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    public class SessionKeyGenerator
    {
        public static byte[] CreateSessionKey(byte[] remoteSessionKey, byte[] localSessionKey)
        {
            byte[] sessionKey = null;
           
            if (remoteSessionKey != null && localSessionKey != null)
            {
                var provider = MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256);
                var key = provider.CreateKey((remoteSessionKey).AsBuffer());
                IBuffer signed = CryptographicEngine.Sign(key, localSessionKey.AsBuffer());
                
                if(signed != null)
                {
                    sessionKey = signed.ToArray();
                }
            }

            return sessionKey;
        }
    }
}
