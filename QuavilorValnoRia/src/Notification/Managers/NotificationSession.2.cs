/*
 * Keeps one session model per companion-device MAC and routes traffic in both directions between
 * those devices and the local app. Start resets phone-wide state when a phone connects, then
 * Connect creates or restarts a session and wires its PacketReady, Connected and Disconnected
 * events to this class; Stop unhooks and drops every session and tears down file transfer,
 * clipboard and notification data. Incoming packets are decoded by ParsePacket into FlowCommand
 * objects and run, while outgoing JSON goes through SendJsonString to one session chosen by MAC or
 * type, or to every connected one. A file watcher lets the local app drop encrypted commands into
 * reply_result.txt, which HandleCommandFromApp decrypts and dispatches, for example to Reply. The
 * _sessionModels list is the shared state, and every lookup helper treats a null or empty list as
 * having no session.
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
using Quavilor.ValnoRia.Notification.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;

namespace Quavilor.ValnoRia.Notification.Managers
{
    /// <summary>
    /// Notification 세션에 대한 WinRT 정보를 제공하는 클래스 구현
    /// </summary>
    internal class NotificationSession
    {
        /// <summary>
        /// Gets the session key manager.
        /// </summary>
        /// <value>
        /// The session key manager.
        /// </value>
        public static SessionKeyManager SessionKeyManager { get; private set; }

        /// <summary>
        /// 연결된 Session 정보를 저장하는 List
        /// </summary>
        private List<NotificationSessionModel> _sessionModels;

        // 서비스 UUID
        private readonly string _serviceUuid = "B0D85563-4A77-495A-AF8D-87FB0FDA9FCF";

        /// <summary>
        /// Created lazily by RegisterFileWatcher and disposed and set to null in Stop. OnChanged
        /// reads its Path to find the result file, so it must stay set while change events can
        /// still arrive.
        /// </summary>
        private FileSystemWatcher _fileWatcher;

        /// <summary>
        /// 연결 세션을 시작하는 메서드
        /// </summary>
        public async Task Start(AuthenticatedCompanionDeviceInfoResult result)
        {
            LogManager.Instance.Write("MAC : " + result.Mac);
            // Only a phone connection resets the shared notification data, the file watcher, the
            // hotspot state and the session key manager. A wearable connection goes straight to
            // Connect and keeps whatever the last phone start set up.
            if (result.Type == DeviceType.Phone)
            {
                // Session 시작 후 세션 키를 생성할 수 있도록 Data Adaptor를 초기화 한다.
                NotificationDataManager.Instance.ClearNotificationData();
                // RegisterFileWatcher reuses an existing watcher and removes OnChanged before
                // adding it, so repeated phone starts do not stack watchers or handlers.
                RegisterFileWatcher(FlowFolders.LocalFolder);
                HotspotControlManager.Instance.Reset();
                // The manager is static, so this replaces the key manager for every
                // NotificationSession instance, not just this one.
                NotificationSession.SessionKeyManager = SessionKeyManager.Create();
            }

            // Connect
            await Connect(result);
        }

        /// <summary>
        /// 연결을 종료하는 메서드
        /// </summary>
        public async Task Stop()
        {
            LogManager.Instance.Write();

            // The hotspot manager is told about the closing session before any connection is torn
            // down.
            HotspotControlManager.Instance.OnSessionClosed();

            if (_sessionModels != null)
            {
                foreach (NotificationSessionModel model in _sessionModels)
                {
                    // Handlers are detached before Stop, so any event the session raises while
                    // stopping no longer reaches this class.
                    model.Session.PacketReady -= ParsePacket;
                    model.Session.Connected -= _rfcommsession_Connected;
                    model.Session.Disconnected -= _rfcommsession_Disconnected;
                    model.Session.Stop();
                    model.Session = null;
                }
                _sessionModels.Clear();
                // Setting the list to null makes IsExistSession report no session, and the next
                // Connect builds a fresh list.
                _sessionModels = null;
            }

            if (_fileWatcher != null)
            {
                // A newly constructed delegate still removes the handler added in
                // RegisterFileWatcher, because delegate equality compares target and method.
                _fileWatcher.Changed -= new FileSystemEventHandler(OnChanged);
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }

            // The file-transfer state is stored as the enum name string, the same value the
            // Disconnected handler sets for a phone.
            ServiceStateManager.Instance.SetState(ServiceStateType.FileTransferHost, FileTransferHostState.FileTransferCanceled.ToString());

            // Publishing null clears the session list the app service exposes before the cleanup
            // service runs.
            AppServiceManager.SetNotificationSessionInfos(null);
            AppServiceManager.RunCleanUpService();
            // File transfer is stopped and awaited before the clipboard, and notification data is
            // cleared only after both have finished.
            await ShareManager.Instance.WaitAndStopFileTransfer(true, true, WiFiDirectDisconnectReason.NotificationSessionStopped);
            await ClipboardManager.Instance.WaitAndStopClipboard(true, ClipboardStatus.Closed, WiFiDirectDisconnectReason.NotificationSessionStopped);
            NotificationDataManager.Instance.ClearNotificationData();
        }

        /// <summary>
        /// 모든 세션 정보를 갱신하는 메서드
        /// </summary>
        internal void UpdateNotificationSessionInfos(bool needEvent = true)
        {
            // Both branches build a new list from GetNotificationSessionInfos. With needEvent true
            // the list goes through SetNotificationSessionInfos; otherwise it is assigned straight
            // to the NotificationSessionInfos property.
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
        /// Send reply message to the phone
        /// </summary>
        internal async Task Reply(string packageName, string key, string text, string phoneNumber, string msgId, string group, string tag)
        {
            // A reply only goes to a connected phone session. With none, the disconnect-info
            // service runs and nothing is sent or stored locally.
            NotificationSessionModel connectedModel = GetConnectedSession(DeviceType.Phone);
            if (connectedModel == null)
            {
                AppServiceManager.RunDisconnectInfoService();
                return;
            }

            // DateTime.Now ticks are 100-nanosecond units of local time, and the value serves as
            // this reply's identifier on both the wire and the stored record.
            long ticks = DateTime.Now.Ticks;
            // The key is passed as the second argument and the tag as the tag argument; the same
            // ticks value is stored on the local record below so a failed send
            // can be found again by ResendReply.
            await NotificationCommand.Send(packageName, key, text, phoneNumber, msgId, tag, ticks);

            // The local copy is marked as the user's own, already read, chat message with reply
            // disabled, so it shows in the thread as sent from this side.
            NotificationData notification = new NotificationData();
            notification.Group = group;
            notification.Tag = tag;
            notification.Content = text;
            notification.IsMine = true;
            notification.IsRead = true;
            notification.IsChat = true;
            notification.IsReplyEnable = false;
            notification.Ticks = ticks;
            notification.PhoneNumber = phoneNumber;
            notification.MsgId = msgId;

            // Display fields are copied from the last notification received in the same group and
            // tag. If there is none, Title, AppDisplayName, IconPath, PackageName and Key stay
            // unset on the stored record.
            NotificationData notiItem = await NotificationDataManager.Instance.GetLastReceivedNotification(group, tag);
            if (notiItem != null)
            {
                notification.Title = notiItem.Title;
                notification.AppDisplayName = notiItem.AppDisplayName;
                // A profile image path is preferred over the plain app icon path when the received
                // notification has one.
                if (!String.IsNullOrEmpty(notiItem.ProfileImageWithIconPath))
                {
                    notification.IconPath = notiItem.ProfileImageWithIconPath;
                }
                else
                {
                    notification.IconPath = notiItem.IconPath;
                }
                notification.PackageName = notiItem.PackageName;
                // The stored Key comes from the received notification, not from the key argument
                // that was sent.
                notification.Key = notiItem.Key;
            }

            // The record is added only after the awaited send returns, so if Send throws, no local
            // copy is stored.
            NotificationDataManager.Instance.AddData(notification, true);
        }

        /// <summary>
        /// Resend reply message failed
        /// </summary>
        internal async Task ResendReply(string group, string tag, long oldTicks, long newTicks)
        {
            // The record is found by the ticks Reply stored with it. If no record matches, nothing
            // is marked and nothing is resent.
            NotificationData notificationData = await NotificationDataManager.Instance.GetNotification(group, tag, oldTicks);
            if (notificationData != null)
            {
                // The thread is updated with both the old and new ticks before the resend goes
                // out.
                NotificationDataManager.Instance.MarkMessageThreadAsReplyFailed(tag, oldTicks, false, newTicks);
                // Content, package, key, number, message id and tag all come from the stored
                // record. Only the ticks are new, so the resend is identified by newTicks rather
                // than oldTicks.
                await NotificationCommand.Send(notificationData.PackageName, notificationData.Key, notificationData.Content, notificationData.PhoneNumber, notificationData.MsgId, notificationData.Tag, newTicks);
            }
        }

        #region Connection private methods

        /// <summary>
        /// 장치와 연결하는 메서드
        /// </summary>
        private async Task Connect(AuthenticatedCompanionDeviceInfoResult result)
        {
            // The list is created on first use and again after Stop has set it to null.
            if (_sessionModels == null)
            {
                _sessionModels = new List<NotificationSessionModel>();
            }

            // An empty list and a MAC not yet in the list both end in the same create-and-start
            // path, so Connect keeps at most one model per MAC.
            if (_sessionModels.Count != 0)
            {
                // 1. MAC 주소 설정
                NotificationSessionModel sessionModel = _sessionModels.FirstOrDefault(x => x.Mac == result.Mac);
                if (sessionModel != null)
                {
                    // An existing but disconnected model restarts its own session object. Its
                    // handlers were attached when it was created, so they are not added again.
                    if (!sessionModel.Session.IsConnected)
                    {
                        // Wearables always connect over Bluetooth, while other device types use
                        // the connection type set in ValnoRiaSettings.
                        await sessionModel.Session.Start(sessionModel.Mac, ((sessionModel.Type == DeviceType.Wearable) ? ValnoRiaConnectionType.Bluetooth : ValnoRiaSettings.ValnoRiaConnectionType));
                    }
                    else
                    {
                        // A session that is already connected is left alone, so a repeated Start
                        // for the same MAC does nothing.
                        return;
                    }
                }
                else
                {
                    // Handlers are attached and the model added to the list before Start, so the
                    // Connected handler's lookups such as GetConnectedSession can find the new
                    // session.
                    NotificationSessionModel model = new NotificationSessionModel(result.Mac, result.Type);
                    model.Session.PacketReady += ParsePacket;
                    model.Session.Connected += _rfcommsession_Connected;
                    model.Session.Disconnected += _rfcommsession_Disconnected;

                    _sessionModels.Add(model);
                    await model.Session.Start(result.Mac, ((model.Type == DeviceType.Wearable) ? ValnoRiaConnectionType.Bluetooth : ValnoRiaSettings.ValnoRiaConnectionType));
                }
            }
            else
            {
                // This is the same creation path as for a new MAC, used when the list is still
                // empty.
                NotificationSessionModel model = new NotificationSessionModel(result.Mac, result.Type);
                model.Session.PacketReady += ParsePacket;
                model.Session.Connected += _rfcommsession_Connected;
                model.Session.Disconnected += _rfcommsession_Disconnected;

                _sessionModels.Add(model);
                await model.Session.Start(result.Mac, ((model.Type == DeviceType.Wearable) ? ValnoRiaConnectionType.Bluetooth : ValnoRiaSettings.ValnoRiaConnectionType));
            }
        }

        /// <summary>
        /// As an async void event handler, any exception after an await is not returned to the
        /// session that raised the event.
        /// </summary>
        private async void _rfcommsession_Disconnected(object sender, EventArgs e)
        {
            // The published session infos are refreshed for every device type before the
            // phone-only teardown below.
            UpdateNotificationSessionInfos();

            string mac = (sender as RFCommSession).Mac;
            // GetDeviceType returns All for an unknown MAC, so only a session still in the list as
            // a phone triggers the file-transfer, Wi-Fi Direct and clipboard teardown.
            if (!String.IsNullOrEmpty(mac) && GetDeviceType(mac) == DeviceType.Phone)
            {
                ServiceStateManager.Instance.SetState(ServiceStateType.FileTransferHost, FileTransferHostState.FileTransferCanceled.ToString());

                // Wi-Fi Direct is deinitialized and awaited before the clipboard is stopped, and
                // both report BluetoothDisconnected as the reason.
                await WiFiDirectConnector.Instance.Deinitialize(WiFiDirectDisconnectReason.BluetoothDisconnected);
                await ClipboardManager.Instance.WaitAndStopClipboard(true, ClipboardStatus.Closed, WiFiDirectDisconnectReason.BluetoothDisconnected);
            }
        }

        private async void _rfcommsession_Connected(object sender, EventArgs e)
        {
            // Runs for every session that connects, phone or wearable. It gathers local
            // authentication state and sends it to that device in a handshake.
            LogManager.Instance.Write(">->->->-> Connection Success!!! <-<-<-<-<");

            bool hasBiometricDevice = false;    //! The flag whether an user enrolls specific biometric device
            bool isWatchRegistered = false;     //! The flag whether watch is registered
            string watchBluetoothAddress = string.Empty; //! The bluetooth address of watch device.
            bool isWatchPopupNeeded = false; //! The flag whether watch is enrolled
            string localDeviceId = AuthenticationManager.LocalDeviceId;
            ulong bluetoothAddress = 0;
            string localPhysicalAddress = string.Empty;

            // Share progress is reset and awaited before any address or biometric checks.
            await NotificationDataManager.Instance.InitializeShareProgress(null);

            // Get bluetooth address
            bluetoothAddress = BluetoothController.GetLocalBluetoothAddress();
            // ConvertPhysicalAddress turns the 64-bit adapter address from BluetoothController
            // into the string sent in the handshake.
            localPhysicalAddress = BluetoothInformation.ConvertPhysicalAddress(bluetoothAddress);

            // Check mobile biometric status
            hasBiometricDevice = BiometricsAuthentication.Current.IsFingerprintEnrolled();
            // The biometric flag ends up true only if a fingerprint is enrolled locally and at
            // least one phone is registered as a companion device in User scope.
            if (hasBiometricDevice)
            {
                // Check phone biometric status
                var deviceInfo = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.User);
                if (!(deviceInfo.Any(x => x.Configuration.DeviceType == DeviceType.Phone)))
                {
                    hasBiometricDevice = false;
                }
            }

            // Check watch registration status
            var authenticatedInfo = (await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp)).FirstOrDefault(x => x.Configuration.DeviceType == DeviceType.Wearable);
            if (authenticatedInfo != null)
            {
                isWatchRegistered = true;
                // Format "X" gives uppercase hex with no separators and no leading zeros. For
                // example, address 0x001A2B3C4D5E becomes "1A2B3C4D5E".
                watchBluetoothAddress = authenticatedInfo.Configuration.BluetoothAddress.ToString("X");
                // The watch popup flag is one-shot. It is set only when a phone session is
                // connected and the setting is on, and clearing the setting makes later handshakes
                // send false.
                if ((GetConnectedSession(DeviceType.Phone) != null) && (AuthenticationLocalSettings.IsGearPopupNeeded))
                {
                    isWatchPopupNeeded = true;
                    AuthenticationLocalSettings.IsGearPopupNeeded = false; // turn off settings
                }
            }

            // The handshake goes to the MAC of the session that raised Connected, not to whichever
            // phone is connected.
            await HandshakeCommand.Send(isWatchRegistered,
                                        watchBluetoothAddress,
                                        hasBiometricDevice,
                                        false, // We don't have to check biometrics twice
                                        isWatchPopupNeeded,
                                        (sender as RFCommSession).Mac,
                                        localDeviceId,
                                        localPhysicalAddress);
            // Infos are refreshed after the handshake so the newly connected session is published.
            UpdateNotificationSessionInfos();
        }

        /// <summary>
        /// Returns true on every path, including a failed decode and a caught exception, so the
        /// caller cannot tell whether the packet was handled.
        /// </summary>
        private async Task<bool> ParsePacket(BinaryReader br, string mac)
        {
            // Create data storage for decryption
            ProtocolData protocolData = new ProtocolData();

            // Handle exception
            try
            {
                LogManager.Instance.Write("ParsePacket from " + mac);
                // Decrytion : Receive data from panel manager(phone) : Read buffers, Read bytes, Decryption
                bool flag = await protocolData.FromBuffer(br);
                if (flag)
                {
                    // Transfer decrypted data to FlowCommand class
                    FlowCommand flowCommand = new FlowCommand(protocolData.JsonString);
                    // A packet whose JSON yields no Message is logged nowhere and ignored.
                    if (flowCommand.Message != null)
                    {
                        LogManager.Instance.Write("[<->] >>>>>>>>>> Received (" + flowCommand.Message.Cmd + ") >>>>>>>>>>");
                        // The check searches the whole decoded JSON text, not only the command
                        // field. A match forces ProtocolVersion 2 on the message before it runs.
                        if (protocolData.JsonString.Contains("REQ_CANCEL_WIFIP2P_CONNECTING"))
                        {
                            flowCommand.Message.ProtocolVersion = 2;
                        }
                        flowCommand.Run();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from decoding, parsing or running the command are logged and
                // swallowed.
                LogManager.Instance.Write("Exception : " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Encode test Json text -> Send packet to other device
        /// </summary>
        internal async Task SendJsonString(string text, string mac, DeviceType type)
        {
            // A non-empty MAC takes precedence over type. DeviceType.All broadcasts to every
            // connected session, and any other type picks that type's session.
            NotificationSessionModel model = null;
            List<NotificationSessionModel> models = null;
            if (!string.IsNullOrEmpty(mac))
            {
                model = GetConnectedSession(mac);
                if (model == null)
                {
                    return;
                }
            }
            else if (type == DeviceType.All)
            {
                // GetConnectedSessions returns null rather than an empty list, so this null check
                // also covers the case where no session is connected.
                models = GetConnectedSessions();
                if (models == null)
                {
                    return;
                }
            }
            else
            {
                // The type lookup only looks at the first model of that type, so a connected later
                // model of the same type is not used.
                model = GetConnectedSession(type);
                if (model == null)
                {
                    return;
                }
            }

            // The message is parsed only to log its Cmd, while the raw text is what gets encoded
            // and sent.
            FlowMessage msg = JsonDataSerializer.Deserialize<FlowMessage>(text);
            if (models != null)
            {
                LogManager.Instance.Write(string.Format("Model count : {0}", models.Count));
                foreach (NotificationSessionModel m in models)
                {
                    // Each device gets its own buffer. The 5000 is only an initial capacity, and
                    // the stream grows for larger packets.
                    using (MemoryStream memStream = new MemoryStream(5000))
                    using (BinaryWriter bw = new BinaryWriter(memStream))
                    {
                        // Each send has its own try block, so a failure for one device is logged
                        // and the loop goes on to the rest.
                        try
                        {
                            // ToBuffer encodes the JSON into the stream, and ToArray copies what
                            // was written so the packet can be handed to the session.
                            ProtocolData.ToBuffer(bw, text);
                            await m.Session.SendPacketAsync(memStream.ToArray());
                            LogManager.Instance.Write("[<->] <<<<<<<<<< Sent (" + msg.Cmd + ") <<<<<<<<<<");
                            LogManager.Instance.Write(string.Format("***** MAC : {0}, Device Type : {1} *****", m.Mac, m.Type));
                        }
                        catch (Exception ex)
                        {
                            LogManager.Instance.Write("Exception : " + ex.Message);
                            LogManager.Instance.Write(ex.StackTrace);
                        }
                    }
                }
            }
            else if (model != null)
            {
                using (MemoryStream memStream = new MemoryStream(5000))
                using (BinaryWriter bw = new BinaryWriter(memStream))
                {
                    try
                    {
                        ProtocolData.ToBuffer(bw, text);
                        await model.Session.SendPacketAsync(memStream.ToArray());
                        LogManager.Instance.Write("[<->] <<<<<<<<<< Sent (" + msg.Cmd + ") <<<<<<<<<<");
                        LogManager.Instance.Write(string.Format("***** MAC : {0}, Device Type : {1} *****", model.Mac, model.Type));
                        // Both the success path and the catch end the method here, so a
                        // single-target send is tried once with no retry.
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogManager.Instance.Write("Exception : " + ex.Message);
                        LogManager.Instance.Write(ex.StackTrace);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Send read message to the phone
        /// </summary>
        internal void MarkMessageThreadAsRead(string group, string tag, bool needEvent)
        {
            // Only forwards to the data manager, passing needEvent through unchanged.
            NotificationDataManager.Instance.MarkMessageThreadAsRead(group, tag, needEvent);
        }

        /// <summary>
        /// 연결된 모든 NotificationSessionInfo 정보를 반환하는 메서드
        /// </summary>
        internal List<NotificationSessionInfo> GetNotificationSessionInfos()
        {
            // Never returns null. The list is empty when no session exists, and otherwise holds
            // one entry per model, connected or not.
            List<NotificationSessionInfo> infos = new List<NotificationSessionInfo>();
            if (IsExistSession() == false)
            {
                return infos;
            }

            foreach (NotificationSessionModel model in _sessionModels)
            {
                infos.Add(NotificationSessionInfo.GetNotificationSessionInfo(model));
            }
            return infos;
        }

        #endregion

        #region Session watcher

        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public void RegisterFileWatcher(string path)
        {
            try
            {
                // An existing watcher is reused and only its settings are updated.
                if (_fileWatcher == null)
                {
                    _fileWatcher = new FileSystemWatcher();
                }

                // Watch for changes in LastWrite times, and
                // the renaming of files or directories.
                _fileWatcher.Path = path;
                _fileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
                // Only changes to reply_trigger.txt raise Changed, while OnChanged reads the
                // command from reply_result.txt in the same folder.
                _fileWatcher.Filter = "reply_trigger.txt";

                // Add event handlers.
                _fileWatcher.Changed -= new FileSystemEventHandler(OnChanged);
                // Removing before adding keeps exactly one OnChanged subscription however many
                // times this method runs.
                _fileWatcher.Changed += new FileSystemEventHandler(OnChanged);

                // Begin watching.
                _fileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                // Any failure, such as an invalid path, disposes the watcher and sets it to null,
                // so nothing is watched and no error reaches the caller. "Finished" is logged
                // either way.
                if (_fileWatcher != null)
                {
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }
            }
            LogManager.Instance.Write("Finished");
        }

        // Define the event handlers.
        private async void OnChanged(object source, FileSystemEventArgs e)
        {
            LogManager.Instance.Write();

            // The result path is built from the watcher's folder plus a backslash. For example,
            // Path "C:\\Data" gives "C:\\Data\\reply_result.txt".
            string filePath = _fileWatcher.Path + "\\reply_result.txt";

            try
            {
                // OnChanged is async void, so exceptions from the command are caught here instead
                // of escaping the event.
                await HandleCommandFromApp(filePath);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }

            // Runs after the command handler even when it threw, so the result file is always
            // truncated to zero length; an exception opening the file here is logged.
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    // After truncation the file is empty, so a later trigger that does not rewrite
                    // it reads a zero Size, leaves buffer null and dispatches nothing. This keeps
                    // an old command from being replayed.
                    fs.SetLength(0);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        private async Task HandleCommandFromApp(string filePath)
        {
            string str = string.Empty;
            byte[] buffer = null;

            // The file is opened through the Windows Storage API by its full path, and a missing
            // file throws to OnChanged.
            StorageFile file = await StorageFile.GetFileFromPathAsync(filePath);

            using (var inputStream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
            {
                // An empty file leaves buffer null, which skips dispatch further down.
                if (inputStream.Size > 0)
                {
                    buffer = new byte[inputStream.Size];

                    // Read the file into a buffer
                    using (var dataReader = new Windows.Storage.Streams.DataReader(inputStream))
                    {
                        // DataReader.LoadAsync takes a uint count, so the stream's ulong Size is
                        // cast before loading.
                        await dataReader.LoadAsync((uint)inputStream.Size);
                        dataReader.ReadBytes(buffer);
                    }
                }
            }

            // The phone connection is checked only after the file is read. Without a connected
            // phone the command is dropped, and OnChanged still truncates the file.
            if (GetConnectedSession(DeviceType.Phone) == null)
            {
                AppServiceManager.RunDisconnectInfoService();
                return;
            }

            if (buffer != null)
            {
                // The file bytes are decoded as UTF-8 text and then decrypted as a string, so the
                // file holds text-form ciphertext with the JSON command inside it.
                str = Encoding.UTF8.GetString(buffer);
                str = AesCryptography.Decrypt(str);
                // Command types not listed in the switch below are ignored.
                FlowCommand flowCommand = new FlowCommand(str);

                // Check command
                switch (flowCommand.Message.GetFlowCommandType())
                {
                    case FlowCommandType.RecvAlarmCommand:
                        // Alarm and call commands forward only the message's Result string to the
                        // phone.
                        await AlarmCommand.Send(flowCommand.Message.Result);
                        break;
                    case FlowCommandType.RecvCallCommand:
                        await CallCommand.Send(flowCommand.Message.Result);
                        break;
                    case FlowCommandType.RecvHotspotControlCommand:
                        // "DISABLE" stops the hotspot. Any other value first checks availability,
                        // and Start's second argument is false only when Result is
                        // "CheckPassword". For example, "CheckPassword" gives Start(true, false).
                        if (flowCommand.Message.Result == "DISABLE")
                        {
                            HotspotControlManager.Instance.Stop(false, true);
                        }
                        else if (await HotspotControlManager.Instance.CheckHotspotAvailability() == true)
                        {
                            HotspotControlManager.Instance.Start(true, (flowCommand.Message.Result != "CheckPassword"));
                        }
                        else
                        {
                            // When the hotspot is not available, the user gets a warning toast and
                            // no hotspot is started.
                            HotspotControlManager.Instance.ShowToast(true, "WarningNeedCheck");
                        }
                        break;
                    case FlowCommandType.RecvReplyCommand:
                        {
                            // The reply fields come from the notification in the message body and
                            // go through Reply, which checks the phone connection again.
                            NotificationDataContract notification = flowCommand.Message.Body.Notification;
                            await Reply(notification.PackageName,
                                        notification.Key,
                                        notification.Text,
                                        notification.PhoneNumber,
                                        notification.MsgId,
                                        notification.Group,
                                        notification.Tag);
                        }
                        break;
                    case FlowCommandType.RecvTransferTestWiFiControlCommand:
                        // The whole decrypted JSON string is forwarded, not a parsed field.
                        await TransferTestWiFiControlCommand.Send(str);
                        break;
                }
                // The command object is dropped once it has been dispatched.
                flowCommand = null;
            }
        }
        #endregion

        #region Public Method

        /// <summary>
        /// 세션에 아무 장치도 연결되어 있이 않은지 확인하는 메서드
        /// </summary>
        private bool IsExistSession()
        {
            // A null list and an empty list both count as having no session.
            if ((_sessionModels == null) || (_sessionModels?.Count == 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 연결된 모든 장치의 목록을 가져오는 메서드
        /// </summary>
        private List<NotificationSessionModel> GetConnectedSessions()
        {
            if (IsExistSession() == false)
            {
                return null;
            }

            IEnumerable<NotificationSessionModel> model = _sessionModels.Where(x => x.Session.IsConnected);
            if (model == null)
            {
                return null;
            }

            // An empty result is returned as null, not as an empty list, and callers rely on the
            // null check.
            if (model.Count() == 0)
            {
                return null;
            }

            // ToList takes a snapshot, so later changes to _sessionModels do not alter the
            // returned list.
            return model.ToList();
        }

        /// <summary>
        /// Type에 해당하는 장치에 연결을 성공한 NotificationSessionModel을 반환하는 메서드
        /// </summary>
        public NotificationSessionModel GetConnectedSession(DeviceType type)
        {
            if (IsExistSession() == false)
            {
                return null;
            }

            IEnumerable<NotificationSessionModel> model = _sessionModels.Where(x => x.Type == type);
            if (model.Count() == 0)
            {
                return null;
            }

            // Only the first model of the given type is checked. If that one is not connected, the
            // result is null even when another model of the same type is connected.
            if (model.FirstOrDefault().Session.IsConnected == false)
            {
                return null;
            }

            return model.FirstOrDefault();
        }

        /// <summary>
        /// MAC에 해당하는 장치에 연결을 성공한 NotificationSessionModel을 반환하는 메서드
        /// </summary>
        public NotificationSessionModel GetConnectedSession(string mac)
        {
            if (IsExistSession() == false)
            {
                return null;
            }

            // Connect adds at most one model per MAC, so the first match is the only one.
            NotificationSessionModel model = _sessionModels.FirstOrDefault(x => x.Mac == mac);
            if (model == null)
            {
                return null;
            }

            if (model.Session.IsConnected == false)
            {
                return null;
            }

            return model;
        }

        /// <summary>
        /// MAC에 해당하는 장치에 연결중이 NotificationSessionModel을 반환하는 메서드
        /// </summary>
        public NotificationSessionModel GetConnectingSession(string mac)
        {
            if (IsExistSession() == false)
            {
                return null;
            }

            var model = _sessionModels.FirstOrDefault(x => x.Mac == mac);
            if (model == null)
            {
                return null;
            }

            // This returns the model only while its session reports IsConnecting, which is
            // separate from IsConnected.
            if (model.Session.IsConnecting == false)
            {
                return null;
            }

            return model;
        }

        /// <summary>
        /// MAC에 대한 장치 Type을 반환하는 메서드
        /// </summary>

        public DeviceType GetDeviceType(string mac)
        {
            if (IsExistSession() == false)
            {
                // DeviceType.All stands for unknown here, both with no sessions and with an
                // unmatched MAC.
                return DeviceType.All;
            }

            var model = _sessionModels.FirstOrDefault(x => x.Mac == mac);
            if (model == null)
            {
                return DeviceType.All;
            }

            return model.Type;
        }

        /// <summary>
        /// Gathers the same biometric and watch state as the Connected handler, but sends it with
        /// AuthConfigInfoCommand with no target MAC. It never sets the watch popup and leaves
        /// IsGearPopupNeeded untouched. As async void, its exceptions are not returned to the
        /// caller.
        /// </summary>
        public async void SendAuthConfigInfo()
        {
            LogManager.Instance.Write("In");
            bool hasBiometricDevice = false;    //! The flag whether an user enrolls specific biometric device
            bool isWatchRegistered = false;     //! The flag whether watch is registered
            string watchBluetoothAddress = string.Empty; //! The bluetooth address of watch device.

            string localDeviceId = AuthenticationManager.LocalDeviceId;
            ulong bluetoothAddress = 0;
            string localPhysicalAddress = string.Empty;

            // Get bluetooth address
            bluetoothAddress = BluetoothController.GetLocalBluetoothAddress();
            localPhysicalAddress = BluetoothInformation.ConvertPhysicalAddress(bluetoothAddress);

            // Check mobile biometric status
            hasBiometricDevice = BiometricsAuthentication.Current.IsFingerprintEnrolled();
            if (hasBiometricDevice)
            {
                // Check phone biometric status
                var deviceInfo = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.User);
                if (!(deviceInfo.Any(x => x.Configuration.DeviceType == DeviceType.Phone)))
                {
                    hasBiometricDevice = false;
                }
            }

            // Check watch registration status
            var authenticatedInfo = (await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp)).FirstOrDefault(x => x.Configuration.DeviceType == DeviceType.Wearable);
            if (authenticatedInfo != null)
            {
                isWatchRegistered = true;
                watchBluetoothAddress = authenticatedInfo.Configuration.BluetoothAddress.ToString("X");
            }

            // The watch-popup argument is always false here, unlike the handshake, which can send
            // true once.
            await AuthConfigInfoCommand.Send(isWatchRegistered,
                                        watchBluetoothAddress,
                                        hasBiometricDevice,
                                        false, // We don't have to check biometrics twice
                                        false,
                                        localDeviceId,
                                        localPhysicalAddress);
        }
        #endregion
    }
}
