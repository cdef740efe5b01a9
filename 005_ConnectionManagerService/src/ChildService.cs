using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.UI.Core;
using Quavilor.Data.Json;
using Quavilor.SystemServices;
using Quavilor.Devices.Radios;
using Quavilor.Core;
using System.Runtime.Serialization.Json;
using Quavilor.ValnoRia.Notification.Data.RPC;
using Quavilor.ValnoRia.Notification.Managers.Filter;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace ConnectionManagerService
{   
    public class ChildService : IChildService
    {
        private static ChildService _instance;

        public static ChildService Instance
        {
            get
            {
                
                if(_instance == null)
                {
                    _instance = new ChildService();
                }
                return _instance;
            }
        }

        #region Child Service Method
        
        public async void StartService()
        {
            if (string.IsNullOrEmpty(FlowFolders.LocalFolder))
            {
                return;
            }

            await Initialize();
            LogManager.Instance.Write(string.Empty);
        }

        public async void StopService()
        {
            LogManager.Instance.Write(string.Empty);

            await Deinitialize();
        }

        public void RegisterCallback()
        {
            
        }

        public void UnRegisterCallback()
        {
            
        }

        public async void Reply(string replyJson)
        {
            await FlowSessionManager.Instance.Reply(NotificationReplyMessage.FromJson(replyJson));
        }

        public async void ResendReply(string group, string tag, long oldTicks, long newTicks)
        {
            LogManager.Instance.Write(string.Empty);

            await FlowSessionManager.Instance.ResendReply(group, tag, oldTicks, newTicks);
        }
        public async void Remove(string key, string group, string tag)
        {
            LogManager.Instance.Write(string.Empty);

            await FlowSessionManager.Instance.Remove(key, group, tag);
        }

        public void DeleteNotificationData(List<Guid> guids, int notificationType, List<string> keys)
        {
            LogManager.Instance.Write(string.Format("count: {0}, notificationType : {1}", guids.Count, (NotificationDataType)notificationType), "DeleteNotificationData");

            FlowSessionManager.Instance.Remove(guids, (NotificationDataType)notificationType, keys);
        }

        public void LaunchFile(string filePath)
        {
            try
            {
                LogManager.Instance.Write(string.Format("File Path : {0}", filePath));
                Process wmplayer = Process.Start(filePath);
                if (wmplayer != null)
                {
                    WindowManager.MoveToForeground(wmplayer.MainWindowHandle);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                return;
            }
        }

        public bool IsNotificationSessionStarted()
        {
            LogManager.Instance.Write(string.Format(""));
            return FlowSessionManager.Instance.IsNotificationSessionStarted();
        }

        public ulong GetMACAddressOfPC()
        {
            LogManager.Instance.Write(string.Format(""));
            return FlowSessionManager.Instance.GetMACAddressOfPC();
        }

        public async void StartMobileHotspot(bool connect, bool forceConnect)
        {
            LogManager.Instance.Write(String.Format("connect : {0}, forceConnect : {1}", connect.ToString(), forceConnect.ToString()));
            await FlowSessionManager.Instance.StartMobileHotspot(connect, forceConnect);
        }

        public async void StopMobileHotspot()
        {
            LogManager.Instance.Write(string.Format(""));
            await FlowSessionManager.Instance.StopMobileHotspot();
        }

        public async void StopNotificationSession()
        {
            LogManager.Instance.Write(string.Format(""));
            await FlowSessionManager.Instance.StopNotificationSession();
        }

        public void MarkMessageThreadAsRead(string group, string tag, bool needEvent)
        {
            LogManager.Instance.Write(string.Format(""));
            FlowSessionManager.Instance.MarkMessageThreadAsRead(group, tag, needEvent);
        }

        public async void CheckMac()
        {
            LogManager.Instance.Write(string.Format(""));
            await FlowSessionManager.Instance.CheckMac();
        }

        public List<NotificationSessionInfo> GetNotificationSessionInfos()
        {
            LogManager.Instance.Write(string.Format(""));
            FlowSessionManager.Instance.UpdateNotificationSessionInfos(false);
            return AppServiceManager.NotificationSessionInfos;
        }

        public string AddFileContents(string createdTicks, List<string> fileNames, List<ulong> fileSizes, List<Guid> fileGuids, List<Guid> folderGuids, List<string> fileTokens, List<Guid> uniqueIds, List<string> relativeFilePaths, List<string> dropFolderPaths, bool isMine)
        {
            LogManager.Instance.Write(string.Format(""));
            return FlowSessionManager.Instance.AddFileContentsData(createdTicks, fileNames, fileSizes, fileGuids, folderGuids, fileTokens, uniqueIds, relativeFilePaths, dropFolderPaths, isMine);
        }

        public string GetConnectedDeviceName()
        {
            LogManager.Instance.Write(string.Format(""));
            return FlowSessionManager.Instance.GetConnectedDeviceName();
        }

        public void CheckFilesExist()
        {
            LogManager.Instance.Write(string.Format(""));
            FlowSessionManager.Instance.CheckFilesExist();
        }

        public bool CheckFileExist(string content)
        {
            LogManager.Instance.Write(string.Format(""));
            return FlowSessionManager.Instance.CheckFileExist(content);
        }

        public void SaveOgData(Guid id, string title, string description, string url)
        {
            LogManager.Instance.Write(string.Format(""));
            FlowSessionManager.Instance.SaveOgData(id, title, description, url);
        }
        #endregion

        #region Wifi Direct

        public async void ConnectWiFiDirect()
        {
            LogManager.Instance.Write(string.Format(""));

            await FlowSessionManager.Instance.ConnectWiFiDirect();
        }

        public async void DisconnectWiFiDirect(bool isForced, int reason)
        {
            LogManager.Instance.Write(string.Format(""));
            await FlowSessionManager.Instance.DisconnectWiFiDirect(isForced, reason);
        }
        #endregion

        #region Mirroring
        public void SendMirroringCommand(int cmd, int mainPortNum)
        {
            LogManager.Instance.Write("Command = " + cmd.ToString() + ", mainPortNum = " + mainPortNum.ToString());
            MirroringManager.Instance.SendMirroringCommand((MirroringCommand)cmd, mainPortNum);
        }
        #endregion Mirroring

        #region File share
        public void StartFileSharing(string title, string body, List<Guid> fileShareIds, List<Guid> folderShareIds, List<string> filePaths, List<ulong> fileSizes, List<string> relativefilePaths, List<string> dropFolderPaths, bool isSending, Point dropPoint, List<Guid> uniqueIds, string tag)
        {
            LogManager.Instance.Write(string.Format(""));

            ShareManager.Instance.StartFileSharing(title, body, fileShareIds, folderShareIds, isSending, filePaths, fileSizes, relativefilePaths, dropFolderPaths, dropPoint, uniqueIds, tag);
        }

        public void CancelFileTransfer(string groupId, List<string> shareIds, bool forceShareStopCommand)
        {
            LogManager.Instance.Write(string.Format(""));

            ShareManager.Instance.CancelFileTransfer(groupId, shareIds, true, forceShareStopCommand);
        }

        public void CancelShareContent(string shareId)
        {
            LogManager.Instance.Write(string.Format(""));

            ShareManager.Instance.CancelShareContent(shareId);
        }

        public async void SendShareContent(string type, string title, string body, Guid shareId, Guid uniqueId, string tag)
        {
            LogManager.Instance.Write(string.Format(""));

            await ShareManager.Instance.SendShareContent(type, title, body, shareId, uniqueId, tag);
        }
        
        public void UpdateFileTransferStatus(List<Guid> shareIds, List<int> statusList, bool isAllShareStop)
        {
            LogManager.Instance.Write(string.Format(""));

            NotificationDataManager.Instance.UpdateFileTransferProgress(shareIds, statusList, false);

            for (int i = 0; i < shareIds.Count(); i++)
            {
                if (statusList[i] == (int)ShareStatus.Cancelled && !isAllShareStop)
                {
                    ShareStopCommand.Send(shareIds[i].ToString());
                }
            }
        }

        #endregion File share        

        #region Internal Service Method (WiFiDirect)
        public bool IsWiFiDirectConnected()
        {
            bool isConnected = false;

            isConnected = WiFiDirectConnector.Instance.IsConnected();

            LogManager.Instance.Write(string.Format("{0}", isConnected));

            return isConnected;
        }

        public bool IsWiFiDirectConnecting()
        {
            bool isConnecting = false;

            isConnecting = WiFiDirectConnector.Instance.IsWiFiDirectConnecting;

            LogManager.Instance.Write(string.Format("{0}", isConnecting));

            return isConnecting;
        }

        #endregion (WiFiDirect)

        #region Internal Service Method (File Share)

        public bool IsFileSharing()
        {
            bool isSharing = false;

            isSharing = ShareManager.Instance.IsFileSharing;

            LogManager.Instance.Write(string.Format("{0}", isSharing));

            return isSharing;
        }

        public int GetSharingFilesCount()
        {
            int sharingFilesCount = 0;

            sharingFilesCount = NotificationDataManager.Instance.GetSharingFilesCount().GetAwaiter().GetResult();

            LogManager.Instance.Write(string.Format("{0}", sharingFilesCount));

            return sharingFilesCount;
        }

        public void SetFileSharing(bool isFileSharing)
        {
            if (!isFileSharing)
            {
                if(ShareManager.Instance.ShareStatus == ShareStatus.Ready || ShareManager.Instance.ShareStatus == ShareStatus.Waiting || ShareManager.Instance.ShareStatus == ShareStatus.Started)
                {
                    LogManager.Instance.Write(string.Format("File Sharing in Progress"));
                    return;
                }
            }
            ShareManager.Instance.IsFileSharing = isFileSharing;
            LogManager.Instance.Write(string.Format("Set to {0}", isFileSharing));
        }

        public bool IsFolderAccessible(string path)
        {
            bool isAccessible = false;

            isAccessible = FlowSessionManager.Instance.IsFolderAccessible(path);

            LogManager.Instance.Write(string.Format("{0}", isAccessible));

            return isAccessible;
        }

        public bool IsFileExist(string path)
        {
            bool isExist = false;

            isExist = FlowSessionManager.Instance.IsFileExist(path);

            LogManager.Instance.Write(string.Format("{0}", isExist));

            return isExist;
        }

        public Int64 GetFileSize(string path)
        {
            Int64 fileSize = 0;
            fileSize = FlowSessionManager.Instance.GetFileSize(path);

            LogManager.Instance.Write(string.Format("{0}", fileSize));

            return fileSize;
        }

        public void RequestFileTransferFromPhoneToPCTest(string id, string fileType, int count)
        {
            LogManager.Instance.Write(string.Format(""));
            FlowSessionManager.Instance.RequestFileTransferFromPhoneToPCTest(id, fileType, count);

        }

        #endregion (File Share)

        #region Network Adapter Code

        public int GetNetworkAdapterErrorCode(string name)
        {
            return (int) RadioController.GetNetworkAdapterErrorCode(name);
        }
        #endregion Network Adapter Code

        #region Clipboard
        public void StartClipboard()
        {
            ClipboardManager.Instance.WaitAndStartClipboard();
        }

        public void StopClipboard()
        {
            ClipboardManager.Instance.WaitAndStopClipboard(false, ClipboardStatus.None, WiFiDirectDisconnectReason.EnableClipboard);
        }

        public bool IsClipboardOn()
        {
            return ClipboardManager.Instance.IsClipboardOn || ClipboardManager.Instance.IsClipboardTurningOn;
        }

        public int GetClipboardStatus()
        {
            return (int)ClipboardManager.Instance.ClipboardStatus;
        }
        
        public void SendClipboard()
        {
            ClipboardManager.Instance.WaitAndGetClipboard();
        }

        public void SetClipboard(string jsonClipboardData)
        {
            ClipboardManager.Instance.WaitAndSetClipboard(JsonDataSerializer.Deserialize<ClipboardData>(jsonClipboardData));
        }
        #endregion Clipboard

        #region Interaction
        public void RegisterFileWatcher(string fileName)
        {
            FlowSessionManager.Instance.RegisterFileWatcher(fileName);
        }

        public void DeregisterFileWatcher(bool isAll, string fileName)
        {
            FlowSessionManager.Instance.DeregisterFileWatcher(isAll, fileName);
        }
        
        public void ReturnDragStart(string jsonDragStartEventArgs)
        {
            ShareManager.Instance.ReturnDragStart(JsonDataSerializer.Deserialize<DragStartEventArgs>(jsonDragStartEventArgs));
        }

        public void RemoveFile(string fullPath)
        {
            FlowSessionManager.Instance.RemoveFile(fullPath);
        }

        public void SetDropProcessInformation()
        {
            ShareManager.Instance.SetDropProcessInformation();
        }
        #endregion

        #region Do Not Distrub
        public void SetDoNotDisturbMode(bool isOn)
        {
            NotificationLocalSettings.DoNotDisturbMode = isOn;
        }
        #endregion Do Not Distrub

        #region GallerySticker
        public void SetIsRemovedFile(string id, bool isRemoved)
        {
            FlowSessionManager.Instance.SetIsRemovedFile(id, isRemoved);
        }
        #endregion GallerySticker

        #region Notification Alarm
        public void SetNotificationAlarm(string flowKey, string packageName, bool isAlarmOff, bool sendCommand)
        {
            FlowSessionManager.Instance.SetNotificationAlarm(flowKey, packageName, isAlarmOff, sendCommand);
        }
        #endregion

        #region Version Check
        public bool IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(int version)
        {
            return Quavilor.ValnoRia.Version.VersionChecker.Instance.IsTargetDeviceNotificationVersionEqualOrHigherThanThisVersion(version);
        }
        #endregion

        private async Task Initialize() {
            LogManager.Instance.Start("ValnoRiaConnectionManagerService_Channel");

            await FlowSessionManager.Instance.Start();

            AppServiceManager.NotificationSessionInfosUpdated += Instance_NotificationSessionInfoUpdated;
            CallCommand.IncomingCallStatusChanged += AppServiceManager_IncomingCallStatusChanged;
            FlowSessionManager.Instance.SessionClosed += FlowSessionManager_SessionClosed;
            FlowSessionManager.Instance.NotificationDataUpdated += FlowSessionManager_NotificationDataUpdated;
            FlowSessionManager.Instance.FileSystemChanged += FlowSessionManager_FileSystemChanged;
            FlowSessionManager.Instance.DeleteEnrollmentReceived += FlowSessionManager_DeleteEnrollmentReceived;

            WiFiDirectConnector.Instance.Connected += WiFiDirectConnector_Connected;
            WiFiDirectConnector.Instance.Disconnected += WiFiDirectConnector_Disconnected;
            WiFiDirectConnector.Instance.StatusChanged += WiFiDirectConnectionManager_StatusChanged;
            
            ShareManager.Instance.FileTransferProgressChanged += ShareManager_FileTransferProgressChanged;
            ShareManager.Instance.FileTransferFinished += ShareManager_FileTransferFinished;
            ShareManager.Instance.DragStart += ShareManager_DragStart;

            ClipboardManager.Instance.StatusChanged += ClipboardManager_StatusChanged;

            MirroringControlCommand.OnServerOpened += MirroringControlCommand_OnServerOpened;
        }

        private async Task Deinitialize()
        {
            ClipboardManager.Instance.StatusChanged -= ClipboardManager_StatusChanged;

            ShareManager.Instance.FileTransferProgressChanged -= ShareManager_FileTransferProgressChanged;
            ShareManager.Instance.FileTransferFinished -= ShareManager_FileTransferFinished;
            ShareManager.Instance.DragStart -= ShareManager_DragStart;            

            WiFiDirectConnector.Instance.Connected -= WiFiDirectConnector_Connected;
            WiFiDirectConnector.Instance.Disconnected -= WiFiDirectConnector_Disconnected;
            WiFiDirectConnector.Instance.StatusChanged -= WiFiDirectConnectionManager_StatusChanged;
            
            FlowSessionManager.Instance.SessionClosed -= FlowSessionManager_SessionClosed;
            FlowSessionManager.Instance.NotificationDataUpdated -= FlowSessionManager_NotificationDataUpdated;
            FlowSessionManager.Instance.FileSystemChanged -= FlowSessionManager_FileSystemChanged;
            FlowSessionManager.Instance.DeleteEnrollmentReceived -= FlowSessionManager_DeleteEnrollmentReceived;

            AppServiceManager.NotificationSessionInfosUpdated -= Instance_NotificationSessionInfoUpdated;
            CallCommand.IncomingCallStatusChanged -= AppServiceManager_IncomingCallStatusChanged;

            MirroringControlCommand.OnServerOpened -= MirroringControlCommand_OnServerOpened;

            await FlowSessionManager.Instance.Stop();

            LogManager.Instance.Stop();
        }

        #region Push From Application Method

        public void UpdateUI() // To update UI in Win 10 (when already connected)
        {
            if (FlowSessionManager.Instance.IsNotificationSessionStarted())
            {
                ChildServiceCallback.CreateCallback().NotificationDataUpdated(string.Empty);
            }
        }

        #endregion Push To Application Method

        #region Callback Method

        private void Instance_NotificationSessionInfoUpdated(object sender, List<NotificationSessionInfo> notificationSessionInfos)
        {
            ChildServiceCallback.CreateCallback().NotificationSessionInfosUpdated(JsonDataSerializer.Serialize(notificationSessionInfos));
        }

        private void AppServiceManager_IncomingCallStatusChanged(object sender, string callStatus)
        {
            ChildServiceCallback.CreateCallback().OnIncomingCallStatusChanged(callStatus);
        }

        private void FlowSessionManager_NotificationDataUpdated(object sender, NotificationDataUpdatedEventArgs args)
        {
            ChildServiceCallback.CreateCallback().NotificationDataUpdated(JsonDataSerializer.Serialize(args));
        }

        private void WiFiDirectConnector_Connected(object sender, WiFiDirectConnectedEventArgs e)
        {
            ChildServiceCallback.CreateCallback().OnWiFiDirectConnected(JsonDataSerializer.Serialize(e));
        }

        private void WiFiDirectConnector_Disconnected(object sender, WiFiDirectDisconnectedEventArgs e)
        {
            ChildServiceCallback.CreateCallback().OnWiFiDirectDisconnected(JsonDataSerializer.Serialize(e));
        }

        private void WiFiDirectConnectionManager_StatusChanged(object sender, WiFiDirectStatusChangedEventArgs e)
        {
            ChildServiceCallback.CreateCallback().OnWiFiDirectStatusChanged(JsonDataSerializer.Serialize(e));
        }

        void ShareManager_FileTransferProgressChanged(object sender, SocketProgressChangedEventArgs e)
        {
            ChildServiceCallback.CreateCallback().OnFileTransferProgressChanged(JsonDataSerializer.Serialize(e));
        }

        void ShareManager_FileTransferFinished(object sender, FileShareFailedReason reason)
        {
            ChildServiceCallback.CreateCallback().OnFileTransferFinished((int)reason);
        }

        private void FlowSessionManager_SessionClosed(object sender, EventArgs e)
        {
            ChildServiceCallback.CreateCallback().OnSessionClosed();
        }

        void ClipboardManager_StatusChanged(object sender, int status)
        {
            ChildServiceCallback.CreateCallback().OnClipboardStatusChanged(status);
        }

        void FlowSessionManager_FileSystemChanged(object sender, FileSystemEventArgs e)
        {
            ChildServiceCallback.CreateCallback().OnFileSystemChanged(e.FullPath);
        }

        void ShareManager_DragStart(object sender, DragStartEventArgs e)
        {
            ChildServiceCallback.CreateCallback().OnDragStart(JsonDataSerializer.Serialize(e));
        }

        void FlowSessionManager_DeleteEnrollmentReceived(object sender, EventArgs e)
        {
            ChildServiceCallback.CreateCallback().OnDeleteEnrollmentReceived();
        }

        void MirroringControlCommand_OnServerOpened(object sender, MirroringInfoDataContract e)
        {
            LogManager.Instance.Write("Send server open callback");
            ChildServiceCallback.CreateCallback().OnMainServerOpened(e.CmdType, e.HostName, e.MainPortNum, e.Version);
        }

        #endregion
    }
}
