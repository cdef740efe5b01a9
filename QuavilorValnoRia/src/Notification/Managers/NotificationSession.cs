/*
 * Keeps the Bluetooth notification sessions with companion devices running and routes traffic
 * between them and the app. Start clears stored notification data, watches the local folder for a
 * trigger file, builds the shared session ciphers from the authenticated device's session key and
 * then connects. Stop unhooks and stops every session, tears down the watcher and shuts down file
 * transfer and clipboard. Packets from a device arrive through each session's PacketReady event
 * and are decoded into a FlowCommand that is run, while outgoing JSON is framed by ProtocolData
 * and sent on a connected session. Commands from the app arrive by file: a change to the trigger
 * file makes the code read, decrypt and dispatch the result file, then empty it.
 */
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
    internal class NotificationSession
    {
        #region COMMON_FIELDS (STATIC or CONST)

        /// <summary>
        /// Static, so one cipher pair serves every instance and the static EncryptData and
        /// DecryptData. Each Start replaces it, and it stays null until the first Start, so those
        /// methods return null before then.
        /// </summary>
        public static SessionCipher CTRSessionCipher { get; private set; }
        public static SessionCipher CBCSessionCipher { get; private set; }

        #endregion

        private readonly string _serviceUuid = "B0D85563-4A77-495A-AF8D-87FB0FDA9FCF";

        /// <summary>
        /// One model per device Mac, created lazily by Connect and set back to null by Stop; a null
        /// or empty list means no session exists.
        /// </summary>
        private List<NotificationSessionModel> _sessionModels;

        /// <summary>
        /// Watches for writes to the trigger file that the app uses to hand commands to this
        /// session.
        /// </summary>
        private FileSystemWatcher _fileWatcher;

        #region METHODS (PUBLIC)

        /// <summary>
        /// The order matters: old notification data and hotspot state are cleared and the ciphers
        /// are built before Connect, so packets from the new session find fresh state and working
        /// ciphers.
        /// </summary>
        public async Task Start(AuthenticatedCompanionDeviceInfoResult result)
        {
            LogManager.Instance.Write($"MAC : {result.Mac}");

            NotificationDataManager.Instance.ClearNotificationData();
            RegisterFileWatcher(FlowFolders.LocalFolder);
            HotspotControlManager.Instance.Reset();

            // Both ciphers use the same session key; when no authenticated device is stored, null
            // is passed as the key.
            CTRSessionCipher = new AesCtrNoPaddingCipher(AuthenticationLocalSettings.AuthenticatedDevice?.SessionKey);
            CBCSessionCipher = new AesCbcPkcs5PaddingCipher(AuthenticationLocalSettings.AuthenticatedDevice?.SessionKey);

            await Connect(result);
        }

        /// <summary>
        /// Each resource Start set up is released: sessions, file watcher, published session infos,
        /// file transfer, clipboard and stored notification data.
        /// </summary>
        public async Task Stop()
        {
            LogManager.Instance.Write("");
            HotspotControlManager.Instance.OnSessionClosed();
            if (_sessionModels != null)
            {
                foreach (var model in (_sessionModels))
                {
                    // Handlers are detached before Stop so a session closing here raises no
                    // Disconnected or PacketReady work in this object.
                    model.Session.PacketReady -= ParsePacket;
                    model.Session.Connected -= _rfcommsession_Connected;
                    model.Session.Disconnected -= _rfcommsession_Disconnected;
                    model.Session.Stop();
                    model.Session = null;
                }

                _sessionModels.Clear();
                _sessionModels = null;
            }

            if (_fileWatcher != null)
            {
                _fileWatcher.Changed -= OnChanged;
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }

            AppServiceManager.SetNotificationSessionInfos(null);
            AppServiceManager.RunCleanUpService();
            // Both waits give NotificationSessionStopped as the reason, which sets this shutdown
            // apart from the BluetoothDisconnected path in _rfcommsession_Disconnected.
            await ShareManager.Instance.WaitAndStopFileTransfer(
                needEventToApp: true, needDisconnectLog: true,
                disconnectReason: WiFiDirectDisconnectReason.NotificationSessionStopped);
            await ClipboardManager.Instance.WaitAndStopClipboard(needEventToApp: true,
                    clipboardStatus: ClipboardStatus.Closed, disconnectReason: WiFiDirectDisconnectReason.NotificationSessionStopped);
            NotificationDataManager.Instance.ClearNotificationData();
        }

        /// <summary>
        /// Picks the cipher by the protocol version that _rfcommsession_Connected recorded: CBC
        /// when the device is at version 13 or higher, otherwise CTR. The result is null when the
        /// chosen cipher has not been built yet.
        /// </summary>
        public static byte[] EncryptData(byte[] bytes)
        {
            if (VersionChecker.Instance.IsTargetDeviceAuthenticationVersionEqualOrHigherThanThisVersion(AuthProtocolVersion.PROTOCOL_VERSION_13_MANDATORY_SUPPORT_INTEGRATED_AUTHENTICATION_AND_SESSION_KEY_SHARING_PACKET_ENCRYPTION))
            {
                LogManager.Instance.Write("CBC");
                return CBCSessionCipher?.EncryptData(bytes);
            }
            LogManager.Instance.Write("CTR");
            return CTRSessionCipher?.EncryptData(bytes);
        }

        /// <summary>
        /// Must choose the cipher the same way as EncryptData so that both sides of a packet use
        /// the same mode.
        /// </summary>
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
        /// With needEvent true the list goes through SetNotificationSessionInfos; otherwise it is
        /// assigned straight to the NotificationSessionInfos property.
        /// </summary>
        internal void UpdateNotificationSessionInfos(bool needEvent = true)
        {
            if (needEvent)
            {
                AppServiceManager.SetNotificationSessionInfos(GetNotificationSessionInfos());
            }
            else
            {
                AppServiceManager.NotificationSessionInfos = GetNotificationSessionInfos();
            }
        }

        /// <summary>
        /// Sends a reply to the phone and stores it locally as the user's own chat message. With no
        /// connected session, only the disconnect info service runs and nothing is sent or stored.
        /// </summary>
        internal async Task Reply(NotificationReplyMessage notificationReplyMessage)
        {
            if (GetConnectedSession() == null)
            {
                AppServiceManager.RunDisconnectInfoService();
            }
            else
            {
                // Ticks are read once so that the sent message and the stored record carry the
                // same timestamp, which ResendReply later uses as oldTicks to find the record.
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

                // Title, icon, keys and reply and alarm settings come from the latest notification
                // in the same group and tag. If none exists, those fields stay unset and
                // IsReplyEnable stays false.
                var oldNotification = await NotificationDataManager.Instance.GetLastNotification(data.Group, data.Tag);

                if (oldNotification != null)
                {
                    data.Title = oldNotification.Title;
                    data.AppDisplayName = oldNotification.AppDisplayName;
                    // The profile image path is used whenever it is non-empty; otherwise the plain
                    // icon path is used.
                    data.IconPath = (!String.IsNullOrEmpty(oldNotification.ProfileImageWithIconPath)) ? oldNotification.ProfileImageWithIconPath : oldNotification.IconPath;
                    data.PackageName = oldNotification.PackageName;
                    data.Key = oldNotification.Key;
                    data.FlowKey = oldNotification.FlowKey;
                    data.IsAlarmOff = oldNotification.IsAlarmOff;
                    data.IsReplyEnable = oldNotification.IsReplyEnable;
                    data.NotificationAlarmSupport = oldNotification.NotificationAlarmSupport;
                }

                NotificationDataManager.Instance.AddData(data, true);
            }
        }

        /// <summary>
        /// Does nothing when no notification matches group, tag and oldTicks. Otherwise the old
        /// thread entry is marked as a failed reply moved to newTicks, and the stored content is
        /// sent again under newTicks.
        /// </summary>
        internal async Task ResendReply(string group, string tag, long oldTicks, long newTicks)
        {
            var oldNotification = await NotificationDataManager.Instance.GetNotification(group, tag, oldTicks);
            if (oldNotification != null)
            {
                NotificationDataManager.Instance.MarkMessageThreadAsReplyFailed(tag, oldTicks, false, newTicks);
                await NotificationCommand.Send(NotificationReplyMessage.CreateFromNotificationData(oldNotification), newTicks);
            }
        }

        #endregion

        #region Private

        #region FILEWATCHER

        /// <summary>
        /// Repeated calls reuse the existing watcher and only point it at the new path. If setup
        /// throws, the watcher is disposed and set to null, so no trigger changes are handled until
        /// it is registered again.
        /// </summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public void RegisterFileWatcher(string path)
        {
            try
            {
                if (_fileWatcher == null)
                {
                    _fileWatcher = new FileSystemWatcher();
                }
                _fileWatcher.Path = path;
                _fileWatcher.NotifyFilter = NotifyFilters.LastWrite
                                | NotifyFilters.DirectoryName
                                | NotifyFilters.FileName;
                _fileWatcher.Filter = "reply_trigger.txt";
                // Removing before adding keeps OnChanged registered once, even when this method
                // runs on every Start.
                _fileWatcher.Changed -= OnChanged;
                _fileWatcher.Changed += OnChanged;
                _fileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                if (_fileWatcher != null)
                {
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }
            }
            LogManager.Instance.Write("Finished");
        }

        /// <summary>
        /// Runs on the watcher's thread as async void, so every exception is caught and logged here
        /// instead of escaping.
        /// </summary>
        private async void OnChanged(object source, FileSystemEventArgs e)
        {
            LogManager.Instance.Write("");
            // Commands are read from a separate result file next to the trigger file, not from the
            // trigger file itself.
            string filePath = _fileWatcher.Path + @"\" + "reply_result.txt";

            try
            {
                await HandleCommandFromApp(filePath);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
            finally
            {
                try
                {
                    // Truncating the result file to zero length in finally means the next trigger
                    // never reprocesses an old command, even when handling failed. A failed
                    // truncation is only logged.
                    using (FileStream fs = new FileStream(filePath, FileMode.Open))
                    {
                        fs.SetLength(0);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Exception : " + ex.Message);
                }
            }
        }

        #endregion

        /// <summary>
        /// Reads the whole result file. An empty file leaves bytes null, so nothing is dispatched.
        /// </summary>
        private async Task HandleCommandFromApp(string filePath)
        {
            var fileFromPath = await StorageFile.GetFileFromPathAsync(filePath);

            byte[] bytes = null;
            using (var inputStream = await fileFromPath.OpenAsync(FileAccessMode.Read))
            {
                if (inputStream.Size > 0)
                {
                    bytes = new Byte[inputStream.Size];
                    using (DataReader dataReader = new DataReader(inputStream))
                    {
                        await dataReader.LoadAsync((uint)inputStream.Size);
                        dataReader.ReadBytes(bytes);
                    }
                }
            }

            // The file is read before the connection check. Without a connected session, the app
            // is told through the disconnect info service and the command is dropped.
            if (GetConnectedSession() == null)
            {
                AppServiceManager.RunDisconnectInfoService();
                return;
            }

            if (bytes != null)
            {
                string json = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                // This uses AesCryptography, not the session ciphers, so the file format does not
                // depend on the device's protocol version.
                json = AesCryptography.Decrypt(json);
                var command = new FlowCommand(json);
                switch (command.Message.GetFlowCommandType())
                {
                    case FlowCommandType.RecvAlarmCommand:
                        await AlarmCommand.Send(command.Message.Result);
                        break;
                    case FlowCommandType.RecvCallCommand:
                        await CallCommand.Send(command.Message.Result);
                        break;
                    case FlowCommandType.RecvHotspotControlCommand:
                        {
                            // "DISABLE" stops the hotspot. Any other value starts it when it is
                            // available and asks for a refresh unless the value is
                            // "CheckPassword"; when it is not available, a warning toast is shown.
                            if (command.Message.Result == "DISABLE")
                            {
                                HotspotControlManager.Instance.Stop(false);
                            }
                            else if (await HotspotControlManager.Instance.CheckHotspotAvailability())
                            {
                                HotspotControlManager.Instance.Start(needEvent: true,
                                    needRefresh: command.Message.Result != "CheckPassword");
                            }
                            else
                            {
                                HotspotControlManager.Instance.ShowToast(true, "WarningNeedCheck");
                            }
                            break;
                        }
                    case FlowCommandType.RecvReplyCommand:
                        var notificationDataContract = command.Message.Body.Notification;
                        await Reply(NotificationReplyMessage.CreateFromNotificationDataContract(notificationDataContract));
                        break;
                    // Hands the whole decrypted JSON on, not just Result. Command types not listed
                    // here are ignored.
                    case Commands.FlowCommandType.RecvTransferTestWiFiControlCommand:
                        await TransferTestWiFiControlCommand.Send(json);
                        break;
                }
            }
        }

        /// <summary>
        /// True only when the list exists and holds at least one model.
        /// </summary>
        private bool IsExistSession()
        {
            if (_sessionModels == null || _sessionModels?.Count == 0)
                return false;
            else return true;
        }

        /// <summary>
        /// Returns null rather than an empty list when no session is connected. A non-null result
        /// holds only models whose session reports IsConnected.
        /// </summary>
        private List<NotificationSessionModel> GetConnectedSessions()
        {
            if (!IsExistSession())
                return null;

            var list = _sessionModels.Where(x => x.Session.IsConnected == true);
            if (list == null)
                return null;

            if (list.Count() == 0)
                return null;

            return list.ToList();
        }

        /// <summary>
        /// Only the first model is checked. With models [A disconnected, B connected], the result
        /// is null even though B is connected.
        /// </summary>
        public NotificationSessionModel GetConnectedSession()
        {
            if (!IsExistSession())
                return null;

            if (!_sessionModels.FirstOrDefault().Session.IsConnected)
                return null;

            return _sessionModels.FirstOrDefault();
        }

        /// <summary>
        /// Finds the model by exact Mac match and returns it only while its session is connected.
        /// </summary>
        public NotificationSessionModel GetConnectedSession(string mac)
        {
            if (!IsExistSession())
                return null;

            var model = _sessionModels.FirstOrDefault(x => x.Mac == mac);

            if (model == null)
                return null;

            if (!model.Session.IsConnected)
                return null;

            return model;
        }

        /// <summary>
        /// Like GetConnectedSession(mac), but requires the session to be in the connecting state.
        /// </summary>
        public NotificationSessionModel GetConnectingSession(string mac)
        {
            if (!IsExistSession())
                return null;

            var model = _sessionModels.FirstOrDefault(x => x.Mac == mac);

            if (model == null)
                return null;

            if (!model.Session.IsConnecting)
                return null;

            return model;
        }

        /// <summary>
        /// A known Mac is never added twice: an existing model is restarted only when not connected
        /// and otherwise left alone, and no handlers are added again.
        /// </summary>
        private async Task Connect(AuthenticatedCompanionDeviceInfoResult result)
        {
            if (_sessionModels == null)
                _sessionModels = new List<NotificationSessionModel>();

            if (_sessionModels.Count != 0)
            {
                var model = _sessionModels.FirstOrDefault(x => x.Mac == result.Mac);

                if (model != null)
                {
                    if (!model.Session.IsConnected)
                    {
                        await model.Session.Start(model.Mac, ValnoRiaSettings.ValnoRiaConnectionType);
                    }
                    return;
                }
            }

            var newSessionModel = new NotificationSessionModel(result.Mac);
            // Handlers are attached before Start so that Connected and PacketReady events raised
            // while starting reach this object.
            newSessionModel.Session.PacketReady += ParsePacket;
            newSessionModel.Session.Connected += _rfcommsession_Connected;
            newSessionModel.Session.Disconnected += _rfcommsession_Disconnected;
            _sessionModels.Add(newSessionModel);

            await newSessionModel.Session.Start(result.Mac, ValnoRiaSettings.ValnoRiaConnectionType);
        }

        /// <summary>
        /// Session infos are published first so the app sees the change at once. Wi-Fi Direct and
        /// clipboard teardown run only when the sender has a non-empty Mac.
        /// </summary>
        private async void _rfcommsession_Disconnected(object sender, EventArgs e)
        {
            UpdateNotificationSessionInfos();
            if (!String.IsNullOrEmpty((sender as RFCommSession).Mac))
            {
                await WiFiDirectConnector.Instance.Deinitialize(WiFiDirectDisconnectReason.BluetoothDisconnected);
                await ClipboardManager.Instance.WaitAndStopClipboard(needEventToApp: true,
                    clipboardStatus: ClipboardStatus.Closed, disconnectReason: WiFiDirectDisconnectReason.BluetoothDisconnected);
            }
        }

		private async void _rfcommsession_Connected(object sender, EventArgs e)
		{
			LogManager.Instance.Write($">->->->-> Connection Success!!! <-<-<-<-<");

			LogManager.Instance.Write($"{AuthenticationLocalSettings.TargetAuthenticationProtocolVersion}");
			// Records the device's protocol version, which later decides whether EncryptData and
			// DecryptData use CBC or CTR.
			VersionChecker.Instance.SetTargetDeviceAuthenticationVersion(AuthenticationLocalSettings.TargetAuthenticationProtocolVersion);

			string localDeviceId = AuthenticationManager.LocalDeviceId;

			string phoneMac = string.Empty;

			// Reset SMP Progress
			await NotificationDataManager.Instance.InitializeShareProgress();

			// The local Bluetooth adapter's address, converted to text, is sent as phoneMac.
			phoneMac = BluetoothInformation.ConvertPhysicalAddress(BluetoothController.GetLocalBluetoothAddress());

			string mac = (sender as RFCommSession).Mac;

			// The handshake goes to the device whose session raised the event, identified by its
			// Mac.
			await HandshakeCommand.Send(false, String.Empty, false, false, false, mac, localDeviceId, phoneMac);

			// Published after the handshake is sent, so the app sees this session as connected.
			UpdateNotificationSessionInfos();
		}

#region Packet methods
		

		/// <summary>
		/// Quavilor Flow analyzes incoming packet data and performs corresponding action according to the flow cmd.
		/// </summary>
		/// <param name="br">BinaryReader with data created from bytes.</param>
		/// <param name="mac">Mac Address</param>
		/// <returns>true</returns>
		private async Task<bool> ParsePacket(BinaryReader br, string mac)
		{
			// Always returns true, even when parsing fails or the buffer is rejected, so one bad
			// packet does not stop the session's handling. A false FromBuffer result or a null
			// Message means nothing runs.
			ProtocolData protocolData = new ProtocolData();
			try
			{
				LogManager.Instance.Write($"ParsePacket from {mac}");
				if (await protocolData.FromBuffer(br))
				{
					FlowCommand flowCommand = new FlowCommand(protocolData.JsonString);
					if (flowCommand.Message != null)
					{
						if (IsPossibleToWriteLog(flowCommand.Message.Cmd))
						{
							LogManager.Instance.WriteMessage("  └ Json: " + protocolData.JsonString);
						}
						LogManager.Instance.WriteMessage("==================================================================================");
						LogManager.Instance.Write($"[<->] >>>>>>>>>> Received ({flowCommand.Message.Cmd}) >>>>>>>>>>");

						// The raw JSON text is searched, so the string appearing anywhere in the
						// packet forces ProtocolVersion to 2 before the command runs.
						if (protocolData.JsonString.Contains("REQ_CANCEL_WIFIP2P_CONNECTING"))
						{
							flowCommand.Message.ProtocolVersion = 2;
						}

						flowCommand.Run();
					}
				}
				return true;
			}
			catch (Exception exception)
			{
				LogManager.Instance.Write($"Exception : {exception.Message}");
				return true; // go ahead
			}
		}

		/// <summary>
		/// Send a Json string to the Flow on the connected phone.
		/// </summary>
		/// <param name="text">Json string to be sent.</param>
		/// <param name="mac">Mac address of the session to send on.</param>
		internal async Task SendJsonString(string text, string mac)
		{
			// With a null or empty mac, the first session is used only if it is connected;
			// otherwise the session with that Mac must be connected. With no match, nothing is
			// sent.
			NotificationSessionModel instance;
			if (!String.IsNullOrEmpty(mac))
			{
				instance = GetConnectedSession(mac);
			}
			else
			{
				instance = GetConnectedSession();
			}

			if (instance == null)
				return;

			// Deserialized only to read Cmd for the log lines and to decide whether the body may
			// be logged; the original text is what gets framed.
			FlowMessage messageFromJson = JsonDataSerializer.Deserialize<FlowMessage>(text);

			// 5000 is only the starting capacity; the stream grows for larger messages.
			using (MemoryStream ms = new MemoryStream(5000))
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				try
				{
					// Framing and sending errors are logged and swallowed, so callers cannot tell
					// whether the packet went out.
					ProtocolData.ToBuffer(bw, text, IsPossibleToWriteLog(messageFromJson.Cmd));
					await instance.Session.SendPacketAsync(ms.ToArray());

					LogManager.Instance.Write($"[<->] <<<<<<<<<< Sent ({messageFromJson.Cmd}) <<<<<<<<<<");
					LogManager.Instance.Write($"***** MAC : {instance.Mac} *****");
				}
				catch (Exception exception)
				{
					LogManager.Instance.Write($"Exception : {exception.Message}");
					LogManager.Instance.Write($"{exception.StackTrace}");
				}
			}
		}
		#endregion

		/// <summary>
		/// Mark a MessageThread as read
		/// </summary>
		/// <param name="group">group of message thread</param>
		/// <param name="tag">tag of message thread</param>
		/// <param name="needEvent">whether an event is raised</param>
		internal void MarkMessageThreadAsRead(string group, string tag, bool needEvent)
		{
			NotificationDataManager.Instance.MarkMessageThreadAsRead(group, tag, needEvent);
		}

		/// <summary>
		/// Returns an empty list, never null, when there are no sessions. It holds one info per
		/// model, whether connected or not.
		/// </summary>
		internal List<NotificationSessionInfo> GetNotificationSessionInfos()
		{
			List<NotificationSessionInfo> infos = new List<NotificationSessionInfo>();
			if (!IsExistSession())
				return infos;

			foreach (var model in _sessionModels)
			{
				infos.Add(NotificationSessionInfo.GetNotificationSessionInfo(model));
			}

			return infos;
		}

		#region METHODS (PRIVATE, not COMMAND)

		#region App

		/// <summary>
		/// Set Auth Info to Flow
		/// </summary>
		public async void SendAuthConfigInfo()
		{
			// Sends the same local device id and local Bluetooth address as the handshake, but
			// without a target Mac.
			LogManager.Instance.Write("In");

			string localDeviceId = AuthenticationManager.LocalDeviceId;

			string phoneMac = string.Empty;

			phoneMac = BluetoothInformation.ConvertPhysicalAddress(BluetoothController.GetLocalBluetoothAddress());

			await AuthConfigInfoCommand.Send(false, String.Empty, false, false, false, localDeviceId, phoneMac);
		}
		#endregion

		/// <summary>
		/// Returns false for the two listed commands, keeping their JSON out of the log. For
		/// "RecvSMPInfoCommand", ParsePacket skips the Json line but still logs the separator and
		/// the Received line.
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
