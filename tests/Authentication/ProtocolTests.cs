using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Version;
using Windows.System;
using Xunit;

namespace Quavilor.Tests.Authentication
{
    /// <summary>
    /// What the jobs rest on beyond the registration and authentication exchange: the session ciphers that the
    /// notification, share and clipboard links use, and the protocol version gate.
    /// </summary>
    public class ProtocolTests
    {
        private static readonly byte[] KeySource = Enumerable.Range(1, 32).Select(i => (byte)(i * 7)).ToArray();
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("A notification of 45 bytes, not whole blocks.");

        /// <summary>Each link end may use either cipher class: what one encrypts, the other decrypts.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SessionCiphers_DecryptWhatTheOtherClassEncrypts(bool ctr)
        {
            var savedDevice = AuthenticationLocalSettings.AuthenticatedDevice;
            try
            {
                SessionCipher cipher;
                SessionKeyManager manager;
                if (ctr)
                {
                    // AES-CTR: keyed by the session key of the authenticated device.
                    AuthenticationLocalSettings.AuthenticatedDevice = new AuthenticatedDeviceInfo("A1B2C3D4", "127.0.0.1", "127.0.0.1", KeySource);
                    cipher = new AesCtrNoPaddingCipher(KeySource);
                    manager = SessionKeyManager.Create();
                }
                else
                {
                    // AES-CBC with PKCS5 padding: keyed by the auth key.
                    cipher = new AesCbcPkcs5PaddingCipher(KeySource);
                    manager = SessionKeyManager.Create(KeySource);
                }

                var encrypted = cipher.EncryptData(Data);
                Assert.NotEqual(Data, encrypted.Take(Data.Length));
                Assert.Equal(ctr ? Data.Length : 48, encrypted.Length);
                Assert.Equal(Data, manager.DecryptData(encrypted));
                Assert.Equal(Data, cipher.DecryptData(manager.EncryptData(Data)));
            }
            finally
            {
                AuthenticationLocalSettings.AuthenticatedDevice = savedDevice;
            }
        }

        /// <summary>The notification gate of the handshake: a phone below the minimum or above the PC is refused and told who must update.</summary>
        [Theory]
        [InlineData(8, "PhoneValnoRia")]
        [InlineData(9, null)]
        [InlineData(12, null)]
        [InlineData(13, "PCValnoRia")]
        public async Task NotificationVersionGate_AcceptsFromTheMinimumToThePCVersion(int phoneVersion, string mustUpdate)
        {
            var checker = new VersionChecker();
            checker.SetTargetDeviceNotificationVersion(phoneVersion);
            int launched = Launcher.LaunchedUris.Count;

            Assert.Equal(mustUpdate == null, await checker.IsAvailableNotificationVersion());

            AssertUpdatePrompt(launched, mustUpdate, phoneVersion);
        }

        /// <summary>The protocol gate of the flow commands.</summary>
        [Theory]
        [InlineData(8, "PhoneValnoRia")]
        [InlineData(9, null)]
        [InlineData(11, null)]
        [InlineData(12, "PCValnoRia")]
        public async Task ProtocolVersionGate_AcceptsFromTheMinimumToThePCVersion(int phoneVersion, string mustUpdate)
        {
            int saved = ValnoRiaVersion.ConnectedPhoneNotificationProtocolVersion;
            int launched = Launcher.LaunchedUris.Count;
            try
            {
                Assert.Equal(mustUpdate == null, await ValnoRiaVersion.IsAvailableProtocolVersion(phoneVersion));
                Assert.Equal(phoneVersion, ValnoRiaVersion.ConnectedPhoneNotificationProtocolVersion);

                AssertUpdatePrompt(launched, mustUpdate, phoneVersion);
            }
            finally
            {
                await ValnoRiaVersion.IsAvailableProtocolVersion(saved);
            }
        }

        private static void AssertUpdatePrompt(int launchedBefore, string mustUpdate, int phoneVersion)
        {
            var launched = Launcher.LaunchedUris.Skip(launchedBefore).ToList();
            if (mustUpdate == null)
            {
                Assert.Empty(launched);
            }
            else
            {
                Assert.Equal(new Uri("sec-uap-valnoria:NeedToUpdate?Target=" + mustUpdate + "&PhoneVersion=" + phoneVersion), Assert.Single(launched));
            }
        }
    }
}
