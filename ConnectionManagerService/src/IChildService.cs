/*
 * Declares the WCF contract a client uses to drive a background service (notification sessions,
 * Wi-Fi Direct links, file and content sharing, mirroring, clipboard sync and hotspot control),
 * plus a second interface of events flowing back to the client. Most commands are one-way, so the
 * caller sends the message and carries on without a result. Queries and a few void commands are
 * request-reply and block until the service answers. Many structured payloads travel as strings
 * named as JSON, so both ends must agree on their shape.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Windows.Storage;

namespace ConnectionManagerService
{
    /// <summary>
    /// The Namespace value becomes the XML namespace of the contract's messages and metadata, so
    /// client and service must use the same value; changing it breaks existing proxies.
    /// </summary>
    [ServiceContract(Namespace = "ConnectionManagerService")]
    public interface IChildService
    {
        /// <summary>
        /// One-way operations must return void and give the caller neither a result nor a
        /// service-side fault, so callers cannot tell from this call whether the service actually
        /// started.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StartService();

        [OperationContract(IsOneWay = true)]
        void StopService();

        [OperationContract(IsOneWay = true)]
        void RegisterCallback();

        [OperationContract(IsOneWay = true)]
        void UnRegisterCallback();

        [OperationContract(IsOneWay = true)]
        void CheckReInstallation(string path);

        [OperationContract(IsOneWay = true)]
        void Reply(string packageName, string key, string text, string phoneNumber, string msgId, string group, string tag);

        [OperationContract(IsOneWay = true)]
        void ResendReply(string group, string tag, long oldTicks, long newTicks);

        [OperationContract(IsOneWay = true)]
        void Remove(string key, string group, string tag);

        /// <summary>
        /// The guids and keys lists are passed separately and the contract does not tie their
        /// lengths together; notificationType is a plain int whose values are not defined here.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void DeleteNotificationData(List<Guid> guids, int notificationType, List<string> keys);

        [OperationContract]
        string GetFlowDriverVersion();

        [OperationContract]
        bool InstallDriver(string driverPath);

        [OperationContract]
        bool IsNotificationSessionStarted();

        [OperationContract]
        bool IsFingerPrintRegistered();

        /// <summary>
        /// The PC address comes back as a number, while GetWiFiDirectAdapterMac and
        /// GetPhoneWifiDirectMacAddress return strings, so callers handle two formats.
        /// </summary>
        [OperationContract]
        ulong GetMACAddressOfPC();

        [OperationContract]
        bool SetBTDiscovery(bool fEnabled);

        [OperationContract(IsOneWay = true)]
        void StartMobileHotspot(bool connect, bool forceConnect);

        [OperationContract(IsOneWay = true)]
        void StopMobileHotspot();

        [OperationContract(IsOneWay = true)]
        void StartNotificationSession(string MAC);

        [OperationContract(IsOneWay = true)]
        void StopNotificationSession();

        [OperationContract(IsOneWay = true)]
        void MarkMessageThreadAsRead(string group, string tag, bool needEvent);

        [OperationContract(IsOneWay = true)]
        void CheckMac();

        [OperationContract]
        string GetWiFiDirectAdapterMac();

        [OperationContract]
        List<Quavilor.ValnoRia.Notification.Data.NotificationSessionInfo> GetNotificationSessionInfos();

        /// <summary>
        /// Each per-file attribute arrives as its own list and createdTicks as a string; any
        /// pairing by position between the lists is up to the two ends, since the contract checks
        /// nothing. The caller waits for the returned string.
        /// </summary>
        [OperationContract]
        string AddFileContents(
            string createdTicks,
            List<string> fileNames,
            List<UInt64> fileSizes,
            List<Guid> fileGuids,
            List<Guid> folderGuids,
            List<string> fileTokens,
            List<Guid> uniqueIds,
            List<string> relativeFilePaths,
            List<string> dropFolderPaths,
            bool isMine);
        
        [OperationContract]
        string GetConnectedDeviceName();

        [OperationContract]
        string GetPhoneWifiDirectMacAddress();

        [OperationContract]
        string GetServiceState(string stateType);

        /// <summary>
        /// State is keyed by a free-form stateType string; because the set is one-way, the caller
        /// gets no confirmation that the value was stored.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SetServiceState(string stateType, string value);

        /// <summary>
        /// Unlike most void commands this one is request-reply, so the caller blocks until the
        /// service finishes and receives any fault it raises.
        /// </summary>
        [OperationContract]
        void LaunchFile(string filePath);

        [OperationContract]
        long GetLatestUpdatedTime();

        [OperationContract(IsOneWay = true)]
        void CheckFilesExist();

        [OperationContract]
        bool CheckFileExist(string content);

        [OperationContract(IsOneWay = true)]
        void SaveOgData(Guid id, string title, string description, string url);

        // WiFi direct
        [OperationContract]
        void StartWiFiDirect();

        /// <summary>
        /// Connect and disconnect wait for the service to return; the callback interface separately
        /// declares connected, disconnected and status-changed events.
        /// </summary>
        [OperationContract]
        void ConnectWiFiDirect(string name, string id);

        [OperationContract]
        void DisconnectWiFiDirect(bool isForced, int reason);

        /// <summary>
        /// One-way, so the caller gets no result. Per-item data arrives as separate lists with no
        /// length check in the contract, and dropPoint is a Windows.Foundation.Point, so that type
        /// must be serializable by the binding in use.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StartFileSharing(
            string title,
            string body,
            List<Guid> fileShareIds,
            List<Guid> folderShareIds,
            List<string> filePaths,
            List<UInt64> fileSizes,
            List<string> relativefilePaths,
            List<string> dropFolderPaths,
            bool isSending,
            Windows.Foundation.Point dropPoint,
            List<Guid> uniqueIds,
            string tag);

        /// <summary>
        /// Share ids are strings here but Guids in StartFileSharing and UpdateFileTransferStatus,
        /// so callers convert between the two forms.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CancelFileTransfer(string groupId, List<string> shareIds, bool forceShareStopCommand);

        [OperationContract(IsOneWay = true)]
        void CancelShareContent(string shareId);

        [OperationContract(IsOneWay = true)]
        void SendShareContent(string type, string title, string body, Guid shareId, Guid uniqueId, string tag);

        /// <summary>
        /// Status codes are plain ints in a list separate from shareIds; nothing in the contract
        /// ties the two lists together.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UpdateFileTransferStatus(List<Guid> shareIds, List<int> statusList, bool isAllShareStop);

        // Mirroring
        [OperationContract]
        void SendMirroringCommand(int cmd, int mainPortNum);

        // Status
        [OperationContract]
        bool IsWiFiDirectConnected();

        [OperationContract]
        bool IsWiFiDirectConnecting();

        [OperationContract]
        bool IsFileSharing();

        /// <summary>
        /// Request-reply despite returning nothing, so it completes before the caller continues,
        /// unlike one-way setters such as SetClipboardStatus.
        /// </summary>
        [OperationContract]
        void SetFileSharing(bool isFileSharing);

        [OperationContract]
        int GetSharingFilesCount();

        [OperationContract]
        bool IsFolderAccessible(string path);

        [OperationContract]
        bool IsFileExist(string path);

        [OperationContract]
        long GetFileSize(string path);

        [OperationContract]
        bool IsFileAvailable(string path);
        
        [OperationContract(IsOneWay = true)]
        void RequestFileTransferFromPhoneToPCTest(string id, string fileType, int count);

        [OperationContract]
        int GetNetworkAdapterErrorCode(string name);

        // Clipboard
        [OperationContract(IsOneWay = true)]
        void StartClipboard();

        [OperationContract(IsOneWay = true)]
        void StopClipboard();

        [OperationContract]
        bool IsClipboardOn();

        /// <summary>
        /// Clipboard status is exchanged as a plain int here, in SetClipboardStatus and in
        /// OnClipboardStatusChanged, with no enum defined in the contract.
        /// </summary>
        [OperationContract]
        int GetClipboardStatus();

        [OperationContract(IsOneWay = true)]
        void SetClipboardStatus(int status);

        [OperationContract(IsOneWay = true)]
        void SendClipboard();

        [OperationContract(IsOneWay = true)]
        void SetClipboard(string jsonClipboardData);

        [OperationContract(IsOneWay = true)]
        void RegisterFileWatcher(string fileName);

        [OperationContract(IsOneWay = true)]
        void DeregisterFileWatcher(bool isAll, string fileName);

        [OperationContract(IsOneWay = true)]
        void ReturnDragStart(string jsonDragStartEventArgs);

        [OperationContract(IsOneWay = true)]
        void RemoveFile(string fullPath);

        [OperationContract(IsOneWay = true)]
        void SetDropProcessInformation();

        [OperationContract]
        bool GetDoNotDisturbMode();

        [OperationContract(IsOneWay = true)]
        void SetDoNotDisturbMode(bool isOn);

        [OperationContract(IsOneWay = true)]
        void SetIsRemovedFile(string id, bool isRemoved);
    }

    /// <summary>
    /// Events the service raises toward the client. Structured payloads come as strings whose
    /// parameter names mark them as JSON, while status and reason codes are plain ints.
    /// </summary>
    interface IChildServiceCallback
    {
        void NotificationSessionInfosUpdated(string jsonNotificationSessionInfos);

        void NotificationDataUpdated(string jsonSQLiteCompletedEventArgs);

        void OnWiFiDirectConnected(string localHostName);

        void OnWiFiDirectDisconnected(int reason);

        void OnWiFiDirectStatusChanged(int status);

        void OnFileTransferProgressChanged(string jsonArgs);

        void OnFileTransferFinished(int reason);

        void OnSessionClosed();

        void OnIncomingCallStatusChanged(string callStatus);

        void OnWiFiDirectMacReceived(string mac);

        void OnClipboardStatusChanged(int status);

        void OnClipboardChangedEventRequested(string jsonClipboardData);

        void OnFileSystemChanged(string fullPath);

        void OnDragStart(string jsonDragStartEventArgs);

        void OnDeleteEnrollmentReceived();
	/// <summary>
	/// Server details arrive as separate typed values rather than JSON, and mainPortNum shares its
	/// name with the parameter of SendMirroringCommand.
	/// </summary>
	void OnMainServerOpened(string cmdType, string hostName, int mainPortNum, int version);
    }
}
