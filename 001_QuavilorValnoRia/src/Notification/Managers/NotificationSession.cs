using Quavilor.Data.Json;
using Quavilor.Devices.Bluetooth;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Security.Cryptography;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Version;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Notification.Managers
{
    /// <summary>
    /// Holds the per-MAC Bluetooth sessions, the shared ciphers and the file watcher that passes
    /// commands from the local app.
    /// </summary>
    internal partial class NotificationSession
    {
        #region COMMON_FIELDS (STATIC or CONST)

        public static SessionCipher CTRSessionCipher { get; private set; }
        public static SessionCipher CBCSessionCipher { get; private set; }

        #endregion
        #region METHODS (PUBLIC)

        public static byte[] EncryptData(byte[] bytes)
        {
            // The cipher is chosen on every call from the target version, which
            // _rfcommsession_Connected sets. Version 13 or higher uses CBC with PKCS5 padding;
            // older versions use CTR. Returns null if Start has not created the ciphers yet.
            if (VersionChecker.Instance.IsTargetDeviceAuthenticationVersionEqualOrHigherThanThisVersion(AuthenticationVersion.Authentication2023JanVersion_EncryptionChange))
            {
                LogManager.Instance.Write("CBC");
                return CBCSessionCipher?.EncryptData(bytes);
            }
            LogManager.Instance.Write("CTR");
            return CTRSessionCipher?.EncryptData(bytes);
        }

        public static byte[] DecryptData(byte[] bytes)
        {
            if (VersionChecker.Instance.IsTargetDeviceAuthenticationVersionEqualOrHigherThanThisVersion(AuthenticationVersion.Authentication2023JanVersion_EncryptionChange))
            {
                LogManager.Instance.Write("CBC");
                return CBCSessionCipher?.DecryptData(bytes);
            }
            LogManager.Instance.Write("CTR");
            return CTRSessionCipher?.DecryptData(bytes);
        }

        #endregion
        #region Private
        #region FILEWATCHER
        #endregion

        public NotificationSessionModel GetConnectedSession()
        {
            if (!IsExistSession())
                return null;

            // Only the first model is checked. If it is not connected this returns null, even when
            // a later model is connected.
            if (!_sessionModels.FirstOrDefault().Session.IsConnected)
                return null;

            return _sessionModels.FirstOrDefault();
        }

#region Packet methods
		#endregion
		#region METHODS (PRIVATE, not COMMAND)
		#region App
		#endregion

		/// <summary>
		/// The two high-volume commands are kept out of the JSON log; every other command is
		/// logged.
		/// </summary>
		bool IsPossibleToWriteLog(string cmd)
		{
			if (cmd == "RecvDeviceNotificationEventCommand" || cmd == "RecvSMPInfoCommand")
			{
				return false;
			}

			return true;
        }
        #endregion

        #endregion
    }
}
