/*
 * Exposes the connection-manager operations to a client process as one singleton façade. Most
 * methods log, then forward to a manager singleton: FlowSessionManager, ShareManager,
 * ClipboardManager, NotificationDataManager or ServiceStateManager. StartService runs Initialize,
 * which starts logging and the session manager and then subscribes handlers to manager events.
 * Each handler turns an event into a call on a fresh ChildServiceCallback, with the payload as
 * JSON or as an int. StopService reverses this in Deinitialize, removing every handler before
 * stopping the session manager. Several public methods are async void, so callers cannot await
 * them and never see their exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Devices.Radios;
using Quavilor.Diagnostics;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Network;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.Foundation;

namespace ConnectionManagerService
{
    public partial class ChildService : IChildService
    {
        #region Singleton
        /// <summary>
        /// Stays null until Instance is first read, and every later access goes through that
        /// property.
        /// </summary>
        private static ChildService _instance;

        public static ChildService Instance
        {
            get
            {
                // The first read builds the instance and every later read returns that same
                // object; nothing else assigns the field.
                if (_instance == null)
                {
                    _instance = new ChildService();
                }

                return _instance;
            }
        }
        #endregion

        public async void StartService()
        {
            // When FlowFolders.LocalFolder is null or empty, the service is never initialized and
            // no handler is subscribed, so no callbacks will be raised.
            if (string.IsNullOrEmpty(FlowFolders.LocalFolder))
            {
                return;
            }
            // Initialize finishes starting FlowSessionManager before it subscribes, and because
            // this method is async void, StartService returns to its caller at this await.
            await Initialize();
            this.LOG_INFO();
        }

        public async void StopService()
        {
            this.LOG_INFO();
            // Deinitialize unsubscribes every handler before stopping FlowSessionManager, so
            // events raised during shutdown are not forwarded.
            await Deinitialize();
        }

        /// <summary>
        /// Register Callback 
        /// </summary>
        public void RegisterCallback()
        {
        }

        /// <summary>
        /// Unregister Callback 
        /// </summary>
        public void UnRegisterCallback()
        {
        }

        /// <summary>
        /// Check with PC re-installation is happened or not
        /// </summary>
        /// <param name="path">Installation Path</param>
        public async void CheckReInstallation(string path)
        {
            // The path is only written to the log; the reinstallation check itself takes no
            // argument.
            this.LOG_INFO("Path : " + path);
            await FlowSessionManager.Instance.CheckReInstallation();
        }

        /// <summary>
        /// Request Reply for Notification
        /// </summary>
        /// <param name="packageName">Package Name</param>
        /// <param name="key">Notification Key</param>
        /// <param name="text">Reply Text</param>
        public async void Reply(string packageName, string key, string text, string phoneNumber, string msgId, string group, string tag)
        {
            this.LOG_INFO("Text : " + text);
            // All seven fields go to FlowSessionManager unchanged, and only the reply text is
            // logged.
            await FlowSessionManager.Instance.Reply(packageName, key, text, phoneNumber, msgId, group, tag);
        }

        public async void Reply(string replyJson)
        {
            // This overload receives the same reply as one JSON string and parses it with
            // NotificationReplyMessage.FromJson before forwarding.
            await FlowSessionManager.Instance.Reply(NotificationReplyMessage.FromJson(replyJson));
        }

        /// <summary>
        /// Resend the reply message to phone.
        /// </summary>
        /// <param name="oldTicks">Old tick</param>
        /// <param name="newTicks">New tick</param>
        public async void ResendReply(string group, string tag, long oldTicks, long newTicks)
        {
            this.LOG_INFO();
            // The old and new tick values are forwarded as is, and this method does not compare or
            // validate them.
            await FlowSessionManager.Instance.ResendReply(group, tag, oldTicks, newTicks);
        }

        /// <summary>
        /// Request Notification Remove
        /// </summary>
        /// <param name="key">Notification Key</param>
        public async void Remove(string key, string group, string tag)
        {
            this.LOG_INFO();
            await FlowSessionManager.Instance.Remove(key, group, tag);
        }

        /// <summary>
        /// Delete notifications
        /// </summary>
        /// <param name="guids">Guids about DB index</param>
        /// <param name="notificationType">Notification Type</param>
        public void DeleteNotificationData(List<Guid> guids, int notificationType, List<string> keys)
        {
            // The int is cast to NotificationDataType for logging and again for the call; a value
            // outside the enum is still accepted by the cast, and a null guids list throws here,
            // before anything is removed.
            this.LOG_INFO(string.Format("count: {0}, notificationType : {1}", guids.Count, (NotificationDataType)notificationType));
            // This Remove overload is called without await and passes false as its last argument
            // unchanged.
            FlowSessionManager.Instance.Remove(guids, (NotificationDataType)notificationType, keys, false);
        }

        /// <summary>
        /// Get flow driver version
        /// </summary>
        /// <returns>PC Driver Version</returns>
        public string GetFlowDriverVersion()
        {
            this.LOG_INFO();
            return FlowSessionManager.Instance.GetFlowDriverVersion();
        }

        /// <summary>
        /// Install driver for phone
        /// </summary>
        /// <param name="driverPath">Driver Path</param>
        public bool InstallDriver(string driverPath)
        {
            try
            {
                this.LOG_INFO("Driver Path : " + driverPath);
                // InstallDriver returns true once the installer process has been started, not when
                // installation finishes; any exception along the way is logged and turned into
                // false.
                string installPath = string.Empty;
                // A 64-bit OS uses the x86 Program Files folder and a 32-bit OS uses Program
                // Files, so both lead to the same vendor subfolder appended below.
                if (Environment.Is64BitOperatingSystem)
                {
                    installPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                }
                else
                {
                    installPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }

                installPath += @"\Quavilor\ValnoRia Driver";
                // The target folder follows /D= in the argument string, and the method does not
                // wait for the started process to exit.
                System.Diagnostics.Process.Start(driverPath, "/S /D=" + installPath);
                this.LOG_INFO("Install Path : " + installPath);
            }
            catch (Exception e)
            {
                this.LOG_ERROR(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Launch the file.
        /// </summary>
        /// <param name="filePath">File Path</param>
        public void LaunchFile(string filePath)
        {
            try
            {
                this.LOG_INFO("File Path : " + filePath);
                // Process.Start can return null when no new process is started for the file, and
                // the null check skips the foreground step in that case.
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(filePath);
                if (process != null)
                {
                    // The window handle is read right after the start, without waiting for the
                    // process to become idle.
                    Quavilor.SystemServices.WindowManager.MoveToForeground(process.MainWindowHandle);
                }
            }
            catch (Exception e)
            {
                this.LOG_ERROR(e.Message);
            }
        }

        /// <summary>
        /// Get the flag for the start or not of notification session
        /// </summary>
        /// <returns>start or not of notification session</returns>
        public bool IsNotificationSessionStarted()
        {
            this.LOG_INFO();
            // Returns the FlowSessionManager flag as is; this façade keeps no copy of its own.
            return FlowSessionManager.Instance.IsNotificationSessionStarted();
        }

        /// <summary>
        /// Check fingerprint registered or not
        /// </summary>
        public bool IsFingerPrintRegistered()
        {
            this.LOG_INFO();
            return FlowSessionManager.Instance.IsFingerPrintRegistered();
        }

        /// <summary>
        /// Get PC Bluetooth Mac Address
        /// </summary>
        /// <returns>Get PC Bluetooth Mac Address</returns>
        public ulong GetMACAddressOfPC()
        {
            this.LOG_INFO();
            // The address arrives as a ulong and is returned as is, with no formatting to text.
            return FlowSessionManager.Instance.GetMACAddressOfPC();
        }

        /// <summary>
        /// Set PC Bluetooth Discovery Status
        /// </summary>
        /// <param name="fEnabled">Discovery is enabled or not</param>
        /// <returns>Set PC Bluetooth Discovery Status</returns>
        public bool SetBTDiscovery(bool fEnabled)
        {
            this.LOG_INFO();
            // Returns FlowSessionManager's result unchanged; the flag itself is not logged.
            return FlowSessionManager.Instance.SetBTDiscovery(fEnabled);
        }

        /// <summary>
        /// Start mobile hotspot
        /// </summary>
        /// <param name="connect">Connect to network or not</param>
        /// <param name="forceConnect">Connect to network even if phone is already connected to one of network</param>
        public async void StartMobileHotspot(bool connect, bool forceConnect)
        {
            this.LOG_INFO("connect : " + connect.ToString() + ", forceConnect : " + forceConnect.ToString());
            // Both flags are logged and then forwarded; how forceConnect takes effect is decided
            // inside FlowSessionManager.
            await FlowSessionManager.Instance.StartMobileHotspot(connect, forceConnect);
        }

        /// <summary>
        /// Stop Mobile Hotspot
        /// </summary>
        public async void StopMobileHotspot()
        {
            this.LOG_INFO();
            await FlowSessionManager.Instance.StopMobileHotspot();
        }

        /// <summary>
        /// Start Notification Session
        /// </summary>
        /// <param name="MAC">Mac Address</param>
        public async void StartNotificationSession(string MAC)
        {
            this.LOG_INFO();
        }

        /// <summary>
        /// Stop Notification Session
        /// </summary>
        public async void StopNotificationSession()
        {
            this.LOG_INFO();
            // As with the other async void methods, the caller returns before the session has
            // stopped.
            await FlowSessionManager.Instance.StopNotificationSession();
        }

        /// <summary>
        /// Mark Message Thread As Read
        /// </summary>
        public void MarkMessageThreadAsRead(string group, string tag, bool needEvent)
        {
            this.LOG_INFO();
            FlowSessionManager.Instance.MarkMessageThreadAsRead(group, tag, needEvent);
        }

        /// <summary>
        /// Check Mac
        /// </summary>
        public async void CheckMac()
        {
            this.LOG_INFO();
            // The check runs inside FlowSessionManager; no result comes back to the caller.
            await FlowSessionManager.Instance.CheckMac();
        }

        /// <summary>
        /// Get Wi-Fi Direct adapter mac address
        /// </summary>
        public string GetWiFiDirectAdapterMac()
        {
            // Read straight from InternetProtocol, not through FlowSessionManager, so it works
            // before the service has started.
            string mac = InternetProtocol.GetWifiDirectAdapterMac();
            this.LOG_INFO("MAC : " + mac);

            return mac;
        }

        /// <summary>
        /// Get Notification Session Information
        /// </summary>
        public List<NotificationSessionInfo> GetNotificationSessionInfos()
        {
            this.LOG_INFO();
            // The infos are refreshed first, with false passed unchanged, and then the list held
            // by AppServiceManager is returned.
            FlowSessionManager.Instance.UpdateNotificationSessionInfos(false);
            return AppServiceManager.NotificationSessionInfos;
        }

        /// <summary>
        /// Add File Contents Data
        /// </summary>
        public string AddFileContents(string createdTicks, List<string> fileNames, List<ulong> fileSizes, List<Guid> fileGuids, List<Guid> folderGuids, List<string> fileTokens, List<Guid> uniqueIds, List<string> relativeFilePaths, List<string> dropFolderPaths, bool isMine)
        {
            this.LOG_INFO();
            // The ten parameters are treated as matched lists and forwarded in the same order; the
            // returned string comes from FlowSessionManager unchanged.
            return FlowSessionManager.Instance.AddFileContentsData(createdTicks, fileNames, fileSizes, fileGuids, folderGuids, fileTokens, uniqueIds, relativeFilePaths, dropFolderPaths, isMine);
        }

        /// <summary>
        /// Get Connected Device Name
        /// </summary>
        public string GetConnectedDeviceName()
        {
            this.LOG_INFO();
            // Returns FlowSessionManager's current value for the connected device's name with no
            // conversion.
            return FlowSessionManager.Instance.GetConnectedDeviceName();
        }

        /// <summary>
        /// Get Phone's Wi-Fi Direct Address.
        /// </summary>
        public string GetPhoneWifiDirectMacAddress()
        {
            this.LOG_INFO();
            // Returns the static value stored on AppServiceManager without a refresh, so it is
            // whatever was last stored there.
            return AppServiceManager.PhoneWifiDirectMacAddress;
        }

        /// <summary>
        /// Get Service State
        /// </summary>
        public string GetServiceState(string stateType)
        {
            this.LOG_INFO();
            // State is looked up by a string key in ServiceStateManager; unknown keys are handled
            // there.
            return ServiceStateManager.Instance.GetState(stateType);
        }

        /// <summary>
        /// Set Service State
        /// </summary>
        public void SetServiceState(string stateType, string value)
        {
            this.LOG_INFO();
            // Stores a string value under a string key; the key and value are not logged.
            ServiceStateManager.Instance.SetState(stateType, value);
        }

        /// <summary>
        /// Get Latest Updated Time
        /// </summary>
        public long GetLatestUpdatedTime()
        {
            this.LOG_INFO();
            // Reads the current value of the NotificationDataManager property, without asking the
            // phone.
            return NotificationDataManager.Instance.LatestUpdatedTime;
        }

        /// <summary>
        /// Check Files exist or not
        /// </summary>
        public void CheckFilesExist()
        {
            this.LOG_INFO();
            // Runs without a return value; results are reported, if at all, through the events
            // forwarded below.
            FlowSessionManager.Instance.CheckFilesExist();
        }

        /// <summary>
        /// Check File exist or not
        /// </summary>
        public bool CheckFileExist(string content)
        {
            this.LOG_INFO();
            // The content string is passed through and the answer returned as is.
            return FlowSessionManager.Instance.CheckFileExist(content);
        }

        /// <summary>
        /// Save Og Data
        /// </summary>
        public void SaveOgData(Guid id, string title, string description, string url)
        {
            this.LOG_INFO();
            // The id and the three strings are stored by FlowSessionManager; nothing is checked
            // here.
            FlowSessionManager.Instance.SaveOgData(id, title, description, url);
        }

        /// <summary>
        /// Start Wi-Fi Direct
        /// </summary>
        public async void StartWiFiDirect()
        {
            this.LOG_INFO();
            // Returns at the await, before Wi-Fi Direct has started; progress is reported through
            // the Wi-Fi Direct status callbacks.
            await FlowSessionManager.Instance.StartWiFiDirect();
        }

        /// <summary>
        /// Connect Wi-Fi Direct
        /// </summary>
        public async void ConnectWiFiDirect(string name, string id)
        {
            this.LOG_INFO();
            // This overload passes a name and id; the parameterless overload below lets
            // FlowSessionManager choose the target.
            await FlowSessionManager.Instance.ConnectWiFiDirect(name, id);
        }

        public async void ConnectWiFiDirect()
        {
            // This overload writes an empty message through LogManager directly instead of
            // LOG_INFO.
            LogManager.Instance.Write(string.Format(""));

            await FlowSessionManager.Instance.ConnectWiFiDirect();
        }

        /// <summary>
        /// Disconnect Wi-Fi Direct
        /// </summary>
        public async void DisconnectWiFiDirect(bool isForced = false, int reason = (int)WiFiDirectDisconnectReason.None)
        {
            this.LOG_INFO();
            // The default reason is WiFiDirectDisconnectReason.None taken as an int, and the int
            // goes to FlowSessionManager unchanged.
            await FlowSessionManager.Instance.DisconnectWiFiDirect(isForced, reason);
        }

        /// <summary>
        /// Send mirroring command
        /// </summary>
        public void SendMirroringCommand(int cmd, int mainPortNum)
        {
            this.LOG_INFO("Command = " + cmd + ", mainPortNum = " + mainPortNum);
            // Casting the int to MirroringCommand accepts any value, even one the enum does not
            // define.
            MirroringManager.Instance.SendMirroringCommand((MirroringCommand)cmd, mainPortNum);
        }

        /// <summary>
        /// Start File Sharing
        /// </summary>
        public void StartFileSharing(string title, string body, List<Guid> fileShareIds, List<Guid> folderShareIds, List<string> filePaths, List<ulong> fileSizes, List<string> relativefilePaths, List<String> dropFolderPaths, bool isSending, Point dropPoint, List<Guid> uniqueIds, string tag)
        {
            this.LOG_INFO();
            // isSending moves to sixth place in the ShareManager call, ahead of filePaths, so the
            // two parameter lists do not line up one to one.
            ShareManager.Instance.StartFileSharing(title, body, fileShareIds, folderShareIds, isSending, filePaths, fileSizes, relativefilePaths, dropFolderPaths, dropPoint, uniqueIds, tag);
        }

        /// <summary>
        /// Cancel File Transfer
        /// </summary>
        public void CancelFileTransfer(string groupId, List<string> shareIds, bool forceShareStopCommand)
        {
            this.LOG_INFO();
            // The third argument is always true here, so callers can choose only
            // forceShareStopCommand.
            ShareManager.Instance.CancelFileTransfer(groupId, shareIds, true, forceShareStopCommand);
        }

        /// <summary>
        /// Cancel Share Content
        /// </summary>
        public void CancelShareContent(string shareId)
        {
            this.LOG_INFO();
            // Cancels a single share by its id; the group-level cancel is CancelFileTransfer
            // above.
            ShareManager.Instance.CancelShareContent(shareId);
        }

        /// <summary>
        /// Send Share Content
        /// </summary>
        public async void SendShareContent(string type, string title, string body, Guid shareId, Guid uniqueId, string tag)
        {
            this.LOG_INFO();
            // ShareManager sends the content; this method returns at the await.
            await ShareManager.Instance.SendShareContent(type, title, body, shareId, uniqueId, tag);
        }

        /// <summary>
        /// Update File Transfer Status
        /// </summary>
        public void UpdateFileTransferStatus(List<Guid> shareIds, List<int> statusList, bool isAllShareStop)
        {
            this.LOG_INFO();
            // All statuses are stored first, with false passed unchanged, before any stop command
            // is sent.
            NotificationDataManager.Instance.UpdateFileTransferProgress(shareIds, statusList, false);

            // shareIds and statusList are paired by index, so a shorter statusList throws
            // ArgumentOutOfRangeException partway through the loop.
            for (int i = 0; i < shareIds.Count(); i++)
            {
                // For example, ids A and B with statuses Cancelled and any other value, with
                // isAllShareStop false, send one stop command for A only; with isAllShareStop
                // true, none is sent.
                if (statusList[i] == (int)FileShareStatus.Cancelled && !isAllShareStop)
                {
                    ShareStopCommand.Send(shareIds[i].ToString());
                }
            }
        }

        /// <summary>
        /// Check Whether Wi-Fi Direct is connected.
        /// </summary>
        public bool IsWiFiDirectConnected()
        {
            bool isWiFiDirectConnected = false;
            // The starting false is replaced at once by the connector's answer and only kept for
            // the log line.
            isWiFiDirectConnected = WiFiDirectConnector.Instance.IsConnected();
            this.LOG_INFO(string.Format("{0}", isWiFiDirectConnected));
            return isWiFiDirectConnected;
        }

        /// <summary>
        /// Check Whether Wi-Fi Direct is connecting.
        /// </summary>
        public bool IsWiFiDirectConnecting()
        {
            bool isConnecting = false;
            // Reads a property, unlike IsWiFiDirectConnected, which calls a method on the same
            // connector.
            isConnecting = WiFiDirectConnector.Instance.IsWiFiDirectConnecting;
            this.LOG_INFO(string.Format("{0}", isConnecting));
            return isConnecting;
        }

        /// <summary>
        /// Check Whether File Sharing is in progress or not.
        /// </summary>
        public bool IsFileSharing()
        {
            bool isFileSharing = false;
            // Returns the stored ShareManager flag, which SetFileSharing below may have refused to
            // clear.
            isFileSharing = ShareManager.Instance.IsFileSharing;
            this.LOG_INFO(string.Format("{0}", isFileSharing));
            return isFileSharing;
        }

        /// <summary>
        /// Get Sharing Files Count
        /// </summary>
        public int GetSharingFilesCount()
        {
            int sharingFilesCount = 0;
            // Blocks the calling thread until the async count completes, and rethrows its
            // exception directly instead of wrapping it.
            sharingFilesCount = NotificationDataManager.Instance.GetSharingFilesCount().GetAwaiter().GetResult();
            this.LOG_INFO(string.Format("{0}", sharingFilesCount));
            return sharingFilesCount;
        }

        /// <summary>
        /// Set File Sharing Flag
        /// </summary>
        /// <param name="isFileSharing"></param>
        public void SetFileSharing(bool isFileSharing)
        {
            // Setting true is always applied, but clearing the flag is refused while a transfer is
            // active.
            if (!isFileSharing)
            {
                ShareStatus shareStatus = ShareManager.Instance.ShareStatus;
                // For example, false while the status is Sending returns without a change, whereas
                // false with any status other than these three clears the flag.
                if (shareStatus == ShareStatus.ReadyToSend || shareStatus == ShareStatus.Sending || shareStatus == ShareStatus.Receiving)
                {
                    this.LOG_INFO("File Sharing in Progress");
                    return;
                }
            }

            ShareManager.Instance.IsFileSharing = isFileSharing;
            this.LOG_INFO(string.Format("Set to {0}", isFileSharing));
        }

        /// <summary>
        /// Check whether the folder is accessible or not
        /// </summary>
        /// <param name="path">folder path</param>
        /// <returns>true : accessible, false : not accessible</returns>
        public bool IsFolderAccessible(string path)
        {
            bool result = false;
            // Returns FlowSessionManager's answer unchanged and logs it.
            result = FlowSessionManager.Instance.IsFolderAccessible(path);
            this.LOG_INFO(string.Format("{0}", result));
            return result;
        }

        /// <summary>
        /// To check the file exists or not
        /// </summary>
        /// <param name="path">file path</param>
        public bool IsFileExist(string path)
        {
            bool result = false;
            // Returns FlowSessionManager's answer unchanged and logs it.
            result = FlowSessionManager.Instance.IsFileExist(path);
            this.LOG_INFO(string.Format("{0}", result));
            return result;
        }

        /// <summary>
        /// Get the size of the file.
        /// </summary>
        /// <param name="path">File Path</param>
        /// <returns>File Size</returns>
        public long GetFileSize(string path)
        {
            long size = 0;
            // The size comes from FlowSessionManager and is logged before it is returned.
            size = FlowSessionManager.Instance.GetFileSize(path);
            this.LOG_INFO(string.Format("{0}", size));
            return size;
        }

        /// <summary>
        /// Check whether the file is available or not.
        /// This is to check whether file transfer is finished or not.
        /// </summary>
        /// <param name="path">File path</param>
        public bool IsFileAvailable(string path)
        {
            // A file counts as available only if it exists and its size is above zero, so an empty
            // file reads as still transferring.
            if (!FlowSessionManager.Instance.IsFileExist(path))
            {
                this.LOG_INFO("false (file not found)");
                return false;
            }

            // Existence and size are two separate calls, so the file can change between them.
            long size = FlowSessionManager.Instance.GetFileSize(path);
            if (size <= 0)
            {
                this.LOG_INFO("false (file size is 0)");
                return false;
            }

            this.LOG_INFO(string.Format("true, size : {0}", size));
            return true;
        }

        /// <summary>
        /// Request file transfer from Phone to PC for addon app test
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="fileType">File type (V : Video, A : Audio, P : Picture, D : Document)</param>
        /// <param name="count">File Count</param>
        public void RequestFileTransferFromPhoneToPCTest(string id, string fileType, int count)
        {
            this.LOG_INFO();
            // The file-type letters from the summary are passed through without checking.
            FlowSessionManager.Instance.RequestFileTransferFromPhoneToPCTest(id, fileType, count);
        }

        /// <summary>
        /// Network adapter error code
        /// </summary>
        /// <param name="name">Network adapter name(BLUETOOTH, WIFI, WIFIDIRECT)</param>
        /// <returns>ErrorCode</returns>
        public int GetNetworkAdapterErrorCode(string name)
        {
            // The adapter name is passed as given and the RadioController result is returned as an
            // int.
            return (int)RadioController.GetNetworkAdapterErrorCode(name);
        }

        /// <summary>
        /// Clipboard start
        /// </summary>
        public void StartClipboard()
        {
            // Starts the clipboard through ClipboardManager's WaitAndStartClipboard; this method
            // returns nothing.
            ClipboardManager.Instance.WaitAndStartClipboard();
        }

        /// <summary>
        /// Clipboard stop
        /// </summary>
        public void StopClipboard()
        {
            // The false argument is passed unchanged to WaitAndStopClipboard.
            ClipboardManager.Instance.WaitAndStopClipboard(false);
        }

        /// <summary>
        /// Get clipboard on or not
        /// </summary>
        /// <returns>Clipboard is on or turning on</returns>
        public bool IsClipboardOn()
        {
            // A clipboard that is still turning on already counts as on.
            return (ClipboardManager.Instance.IsClipboardOn || ClipboardManager.Instance.IsClipboardTurningOn);
        }

        /// <summary>
        /// Get clipboard status
        /// </summary>
        /// <returns>Clipboard status</returns>
        public int GetClipboardStatus()
        {
            // The status enum travels as an int, and SetClipboardStatus casts it back without
            // checking the range.
            return (int)ClipboardManager.Instance.ClipboardStatus;
        }

        /// <summary>
        /// Set clipboard status
        /// </summary>
        /// <param name="status">Clipboard status</param>
        public void SetClipboardStatus(int status)
        {
            // Any int is cast into ClipboardStatus and stored, even one the enum does not define.
            ClipboardManager.Instance.ClipboardStatus = (ClipboardStatus)status;
        }

        /// <summary>
        /// Send clipboard
        /// </summary>
        public void SendClipboard()
        {
            // Despite its name, this method asks ClipboardManager to get the clipboard; the data
            // reaches the client through the ClipboardChangedEventRequested callback below.
            ClipboardManager.Instance.WaitAndGetClipboard();
        }

        /// <summary>
        /// Set clipboard
        /// </summary>
        /// <param name="jsonClipboardData">Clipboard data</param>
        public void SetClipboard(string jsonClipboardData)
        {
            // The JSON is parsed into ClipboardData here, so malformed input throws to the caller
            // before ClipboardManager is called.
            ClipboardManager.Instance.WaitAndSetClipboard(JsonDataSerializer.Deserialize<ClipboardData>(jsonClipboardData));
        }

        /// <summary>
        /// Register FileWatcher
        /// </summary>
        /// <param name="fileName">filename</param>
        public void RegisterFileWatcher(string fileName)
        {
            // Registration is by file name only, and change events return through
            // FlowSessionManager_FileSystemChanged.
            FlowSessionManager.Instance.RegisterFileWatcher(fileName);
        }

        /// <summary>
        /// Deregister FileWatcher
        /// </summary>
        /// <param name="isAll">Remove all or just a file</param>
        /// <param name="fileName">filename</param>
        public void DeregisterFileWatcher(bool isAll, string fileName)
        {
            // With isAll set, the fileName argument is passed on but the choice is left to
            // FlowSessionManager.
            FlowSessionManager.Instance.DeregisterFileWatcher(isAll, fileName);
        }

        public void ReturnDragStart(string jsonDragStartEventArgs)
        {
            // The client sends back the DragStartEventArgs it received from OnDragStart,
            // serialized as JSON.
            ShareManager.Instance.ReturnDragStart(JsonDataSerializer.Deserialize<DragStartEventArgs>(jsonDragStartEventArgs));
        }

        public void RemoveFile(string fullPath)
        {
            // The full path goes to FlowSessionManager; nothing is checked here.
            FlowSessionManager.Instance.RemoveFile(fullPath);
        }

        public void SetDropProcessInformation()
        {
            // This call takes no arguments; ShareManager sets the drop process information itself.
            ShareManager.Instance.SetDropProcessInformation();
        }

        public bool GetDoNotDisturbMode()
        {
            // Reads the setting from NotificationLocalSettings, so the value outlives this service
            // object.
            return NotificationLocalSettings.DoNotDisturbMode;
        }

        public void SetDoNotDisturbMode(bool isOn)
        {
            // Writes the setting directly; no callback is raised for the change.
            NotificationLocalSettings.DoNotDisturbMode = isOn;
        }

        public void SetIsRemovedFile(string id, bool isRemoved)
        {
            // The id and flag are forwarded unchanged.
            FlowSessionManager.Instance.SetIsRemovedFile(id, isRemoved);
        }
        #region private
        /// <summary>
        /// Logging starts first so that the session start and later steps can write to the log
        /// channel.
        /// </summary>
        async Task Initialize()
        {
            LogManager.Instance.Start("ValnoRiaConnectionManagerService_Channel");
            // Handlers are attached only after Start completes, so events raised during start-up
            // are not forwarded.
            await FlowSessionManager.Instance.Start();
            // AppServiceManager and CallCommand events are static, and the others belong to
            // singletons, so a second StartService without a StopService attaches every handler
            // again and each event is then forwarded twice.
            AppServiceManager.NotificationSessionInfosUpdated += Instance_NotificationSessionInfoUpdated;
            CallCommand.IncomingCallStatusChanged += AppServiceManager_IncomingCallStatusChanged;
            FlowSessionManager.Instance.SessionClosed += FlowSessionManager_SessionClosed;
            FlowSessionManager.Instance.NotificationDataUpdated += FlowSessionManager_NotificationDataUpdated;
            FlowSessionManager.Instance.FileSystemChanged += FlowSessionManager_FileSystemChanged;
            FlowSessionManager.Instance.DeleteEnrollmentReceived += FlowSessionManager_DeleteEnrollmentReceived;

            // These method groups match the overloads defined in this file; the event's delegate
            // type picks which overload is attached.
            WiFiDirectConnector.Instance.Connected += WiFiDirectConnector_Connected;
            WiFiDirectConnector.Instance.Disconnected += WiFiDirectConnector_Disconnected;
            WiFiDirectConnector.Instance.StatusChanged += WiFiDirectConnectionManager_StatusChanged;
            WiFiDirectConnector.Instance.MacReceived += WiFiDirectConnectionManager_MacReceived;
            ShareManager.Instance.FileTransferProgressChanged += ShareManager_FileTransferProgressChanged;
            ShareManager.Instance.FileTransferFinished += ShareManager_FileTransferFinished;
            ShareManager.Instance.DragStart += ShareManager_DragStart;
            ClipboardManager.Instance.StatusChanged += ClipboardManager_StatusChanged;
            ClipboardManager.Instance.ClipboardChangedEventRequested += ClipboardManager_ClipboardChangedEventRequested;

            MirroringControlCommand.OnServerOpened += MirroringControlCommand_OnServerOpened;
        }

        async Task Deinitialize()
        {
            // Every handler added in Initialize is removed here, and a handler missed here keeps
            // forwarding events after the service has stopped.
            ClipboardManager.Instance.StatusChanged -= ClipboardManager_StatusChanged;
            ClipboardManager.Instance.ClipboardChangedEventRequested -= ClipboardManager_ClipboardChangedEventRequested;
            ShareManager.Instance.FileTransferProgressChanged -= ShareManager_FileTransferProgressChanged;
            ShareManager.Instance.FileTransferFinished -= ShareManager_FileTransferFinished;
            ShareManager.Instance.DragStart -= ShareManager_DragStart;
            WiFiDirectConnector.Instance.Connected -= WiFiDirectConnector_Connected;
            WiFiDirectConnector.Instance.Disconnected -= WiFiDirectConnector_Disconnected;
            WiFiDirectConnector.Instance.StatusChanged -= WiFiDirectConnectionManager_StatusChanged;
            WiFiDirectConnector.Instance.MacReceived -= WiFiDirectConnectionManager_MacReceived;
            FlowSessionManager.Instance.SessionClosed -= FlowSessionManager_SessionClosed;
            FlowSessionManager.Instance.NotificationDataUpdated -= FlowSessionManager_NotificationDataUpdated;
            FlowSessionManager.Instance.FileSystemChanged -= FlowSessionManager_FileSystemChanged;
            FlowSessionManager.Instance.DeleteEnrollmentReceived -= FlowSessionManager_DeleteEnrollmentReceived;
            AppServiceManager.NotificationSessionInfosUpdated -= Instance_NotificationSessionInfoUpdated;
            CallCommand.IncomingCallStatusChanged -= AppServiceManager_IncomingCallStatusChanged;
            MirroringControlCommand.OnServerOpened -= MirroringControlCommand_OnServerOpened;
            // The session manager stops after all handlers are detached, and logging stops last so
            // the stop itself can still be logged.
            await FlowSessionManager.Instance.Stop();
            LogManager.Instance.Stop();
        }

        public void UpdateUI()
        {
            // The UI is told to refresh only while a notification session is running; the payload
            // is an empty string instead of serialized event data.
            if (FlowSessionManager.Instance.IsNotificationSessionStarted())
            {
                ChildServiceCallback.CreateCallback().NotificationDataUpdated(string.Empty);
            }
        }

        private void Instance_NotificationSessionInfoUpdated(object sender, List<NotificationSessionInfo> notificationSessionInfos)
        {
            // The whole list is serialized to JSON before it goes to the client.
            string jsonNotificationSessionInfo = JsonDataSerializer.Serialize(notificationSessionInfos);
            ChildServiceCallback.CreateCallback().NotificationSessionInfosUpdated(jsonNotificationSessionInfo);
        }

        void AppServiceManager_IncomingCallStatusChanged(object sender, string callStatus)
        {
            // The call status string goes to the client unchanged.
            ChildServiceCallback.CreateCallback().OnIncomingCallStatusChanged(callStatus);
        }

        void FlowSessionManager_NotificationDataUpdated(object sender, NotificationDataUpdatedEventArgs args)
        {
            // The event args are serialized to JSON, and UpdateUI above calls the same callback
            // with an empty string.
            ChildServiceCallback.CreateCallback().NotificationDataUpdated(JsonDataSerializer.Serialize<NotificationDataUpdatedEventArgs>(args));
        }

        void WiFiDirectConnector_Connected(object sender, string localHostName)
        {
            // This overload sends only the local host name, unlike the event-args overload in the
            // alarm and Wi-Fi Direct part.
            ChildServiceCallback.CreateCallback().OnWiFiDirectConnected(localHostName);
        }

        void WiFiDirectConnector_Disconnected(object sender, WiFiDirectDisconnectReason reason)
        {
            // The reason enum goes to the client as an int.
            ChildServiceCallback.CreateCallback().OnWiFiDirectDisconnected((int)reason);
        }

        void WiFiDirectConnectionManager_StatusChanged(object sender, WiFiDirectStatus status)
        {
            // The status enum goes to the client as an int.
            ChildServiceCallback.CreateCallback().OnWiFiDirectStatusChanged((int)status);
        }

        void WiFiDirectConnectionManager_MacReceived(object sender, string mac)
        {
            // The MAC string goes to the client unchanged, and GetPhoneWifiDirectMacAddress reads
            // a separate stored value.
            ChildServiceCallback.CreateCallback().OnWiFiDirectMacReceived(mac);
        }

        void ShareManager_FileTransferProgressChanged(object sender, SocketProgressChangedEventArgs e)
        {
            // Each progress event is serialized to JSON and sent through a new callback object.
            string jsonProgress = JsonDataSerializer.Serialize<SocketProgressChangedEventArgs>(e);
            ChildServiceCallback.CreateCallback().OnFileTransferProgressChanged(jsonProgress);
        }

        void ShareManager_FileTransferFinished(object sender, FileShareFailedReason reason)
        {
            // The finish reason enum goes to the client as an int, and no progress data is sent
            // with it.
            ChildServiceCallback.CreateCallback().OnFileTransferFinished((int)reason);
        }

        void FlowSessionManager_SessionClosed(object sender, EventArgs e)
        {
            // The event args are discarded; the client is only told that the session closed.
            ChildServiceCallback.CreateCallback().OnSessionClosed();
        }

        void ClipboardManager_StatusChanged(object sender, int status)
        {
            // ClipboardManager already supplies the status as an int, so no cast is needed here.
            ChildServiceCallback.CreateCallback().OnClipboardStatusChanged(status);
        }

        void ClipboardManager_ClipboardChangedEventRequested(object sender, ClipboardData clipboardData)
        {
            // The clipboard data is serialized to JSON, the same format SetClipboard reads back.
            ChildServiceCallback.CreateCallback().OnClipboardChangedEventRequested(JsonDataSerializer.Serialize<ClipboardData>(clipboardData));
        }

        void FlowSessionManager_FileSystemChanged(object sender, FileSystemEventArgs e)
        {
            // Only FullPath is forwarded, so the client cannot tell what kind of change it was,
            // nor the old name of a rename.
            ChildServiceCallback.CreateCallback().OnFileSystemChanged(e.FullPath);
        }

        void ShareManager_DragStart(object sender, DragStartEventArgs e)
        {
            // The drag data is sent as JSON, and the client answers through ReturnDragStart.
            ChildServiceCallback.CreateCallback().OnDragStart(JsonDataSerializer.Serialize<DragStartEventArgs>(e));
        }

        void FlowSessionManager_DeleteEnrollmentReceived(object sender, EventArgs e)
        {
            // The event args are discarded; the client gets a call with no arguments.
            ChildServiceCallback.CreateCallback().OnDeleteEnrollmentReceived();
        }

        void MirroringControlCommand_OnServerOpened(object sender, MirroringInfoDataContract e)
        {
            this.LOG_INFO("Send server open callback");
            // Only four fields of the data contract are passed on as separate arguments.
            ChildServiceCallback.CreateCallback().OnMainServerOpened(e.CmdType, e.HostName, e.MainPortNum, e.Version);
        }
        #endregion private
    }
}
