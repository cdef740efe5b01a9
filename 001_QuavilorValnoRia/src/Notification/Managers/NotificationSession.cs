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
            if (VersionChecker.Instance.IsTargetDeviceAuthenticationVersionEqualOrHigherThanThisVersion(AuthProtocolVersion.PROTOCOL_VERSION_13_MANDATORY_SUPPORT_INTEGRATED_AUTHENTICATION_AND_SESSION_KEY_SHARING_PACKET_ENCRYPTION))
            {
                LogManager.Instance.Write("CBC");
                return CBCSessionCipher?.EncryptData(bytes);
            }
            LogManager.Instance.Write("CTR");
            return CTRSessionCipher?.EncryptData(bytes);
        }

        public static byte[] DecryptData(byte[] bytes)
        {
            if (VersionChecker.Instance.IsTargetDeviceAuthenticationVersionEqualOrHigherThanThisVersion(AuthProtocolVersion.PROTOCOL_VERSION_13_MANDATORY_SUPPORT_INTEGRATED_AUTHENTICATION_AND_SESSION_KEY_SHARING_PACKET_ENCRYPTION))
            {
                LogManager.Instance.Write("CBC");
                return CBCSessionCipher?.DecryptData(bytes);
            }
            LogManager.Instance.Write("CTR");
            return CTRSessionCipher?.DecryptData(bytes);
        }

        /// <summary>
        /// With no connected session nothing is sent or stored; the app only gets the disconnect
        /// info.
        /// </summary>
        internal async Task Reply(NotificationReplyMessage notificationReplyMessage)
        {
            if (GetConnectedSession() == null)
            {
                AppServiceManager.RunDisconnectInfoService();
            }
            else
            {
                // The same ticks value goes with the sent message and the stored local copy.
                // ResendReply later finds that copy by this value as oldTicks.
                var ticks = DateTime.Now.Ticks;
                await NotificationCommand.Send(notificationReplyMessage, ticks);
                NotificationData data = new NotificationData();
                data.Group = notificationReplyMessage.Group;
                data.Tag = notificationReplyMessage.Tag;
                data.Content = notificationReplyMessage.Content;
                data.IsMine = true;
                data.IsRead = true;
                data.IsChat = true;
                data.IsReplyEnable = false;
                data.Ticks = ticks;
                data.PhoneNumber = notificationReplyMessage.PhoneNumber;
                data.MsgId = notificationReplyMessage.MsgId;

                var oldNotification = await NotificationDataManager.Instance.GetLastNotification(data.Group, data.Tag);

                if (oldNotification != null)
                {
                    data.Title = oldNotification.Title;
                    data.AppDisplayName = oldNotification.AppDisplayName;
                    // A profile image icon is preferred over the plain app icon when one exists.
                    data.IconPath = (!String.IsNullOrEmpty(oldNotification.ProfileImageWithIconPath)) ? oldNotification.ProfileImageWithIconPath : oldNotification.IconPath;
                    data.PackageName = oldNotification.PackageName;
                    data.Key = oldNotification.Key;
                    data.FlowKey = oldNotification.FlowKey;
                    data.IsAlarmOff = oldNotification.IsAlarmOff;
                    // IsReplyEnable stays false unless an earlier notification in the thread
                    // supplies its value.
                    data.IsReplyEnable = oldNotification.IsReplyEnable;
                    data.NotificationAlarmSupport = oldNotification.NotificationAlarmSupport;
                }

                NotificationDataManager.Instance.AddData(data, true);
            }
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
