/*
 * Keeps at most one notification session with an authenticated companion device, along with the
 * file-watching and transfer-record work its callers need. Start clears stored session infos and
 * subscribes to OS lock, unlock and logoff events. It then queues CheckLogin, which reads the
 * stored authenticated device, may start silent phone authentication for a wearable, and creates
 * or starts the shared _notiSession. StopNotificationSession is the common teardown path for Stop,
 * lock, logoff, network loss and CheckReInstallation. Most other methods forward to that session
 * when it exists, or to NotificationDataManager, FileManager, Bluetooth and Wi-Fi Direct helpers.
 * Events are raised through Task.Run, so handlers run on the thread pool rather than on the
 * caller's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.Networking.Connectivity;
using Quavilor.Data.SQLite;
using Quavilor.Devices.Bluetooth;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Biometric;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.Storage;
using Quavilor.Threading;

namespace Quavilor.ValnoRia.Notification.Managers
{
    public partial class FlowSessionManager
    {
        #region Declarations
        /// <summary>
        /// Backing field for Instance; every instance member below reads and writes state on this
        /// one object.
        /// </summary>
        private static FlowSessionManager _instance;
        /// <summary>
        /// The first read creates the object and later reads return the same one; the null check
        /// and assignment take no lock.
        /// </summary>
        public static FlowSessionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FlowSessionManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Set when CheckLogin first handles an authenticated result, so the wearable's silent
        /// authentication is requested at most once until StopNotificationSession resets the flag.
        /// </summary>
        private bool _isSilentAuthenticationRequested;

        public event EventHandler SessionClosed;
        public event EventHandler<NotificationDataUpdatedEventArgs> NotificationDataUpdated;
        public event EventHandler DeleteEnrollmentReceived;

        /// <summary>
        /// The live session, or null before the first login check and after StopNotificationSession
        /// or CheckMac clear it; forwarding methods do nothing while it is null.
        /// </summary>
        private NotificationSession _notiSession;
        #endregion

        /// <summary>
        /// Built with 1 and used only by WaitAndCheckLogin, so every login check from Start,
        /// unlock, authentication completion and CheckMac goes through this queue rather than
        /// calling CheckLogin directly.
        /// </summary>
        private readonly TaskQueue _taskQueue = new TaskQueue(1);

        /// <summary>
        /// Clearing stored session infos and running the clean-up service come before the login
        /// check, so the check starts from an empty session record; Stop removes the two system
        /// event subscriptions again.
        /// </summary>
        public async Task Start()
        {
            LogManager.Instance.Write("", "Start");

            AppServiceManager.SetNotificationSessionInfos(null);
            AppServiceManager.RunCleanUpService();

            // The handlers are attached before the check is awaited, so a lock that arrives while
            // the check is pending still reaches StopNotificationSession.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;

            await WaitAndCheckLogin();
        }

        /// <summary>
        /// needEvent is passed through unchanged; with no session the call has no effect.
        /// </summary>
        public void UpdateNotificationSessionInfos(bool needEvent = true)
        {
            if (_notiSession != null)
            {                
                _notiSession.UpdateNotificationSessionInfos(needEvent);
            }
        }

        /// <summary>
        /// Local rows are deleted by id first. Only for the Notifications type with a key list is
        /// the phone then sent one remove command per key, and the update event fires only when
        /// needUpdate is set.
        /// </summary>
        public async Task Remove(List<Guid> ids, NotificationDataType notificationType, List<string> keys, bool needUpdate = false)
        {
            await NotificationDataManager.Instance.DeleteMessages(ids, false);
            try
            {
                if (notificationType == NotificationDataType.Notifications && keys != null)
                {
                    foreach (var key in keys)
                    {
                        // Sends are awaited one by one inside a single try, so if the third of
                        // five keys throws, keys four and five are never sent; the failure is only
                        // logged and the method carries on to the update step.
                        await RemoveNotificationCommand.Send(key);
                    }                    
                }
            }
            catch (Exception)
            {
                LogManager.Instance.Write("failed to send RemoveNotificationCommand");
            }

            // Passing false lets a caller that makes several removals raise one refresh of its own
            // afterwards.
            if (needUpdate)
            {
                OnNotificationDataUpdated(ids, SQLiteCommandType.DataBaseDelete, notificationType);
            }
        }
        
        /// <summary>
        /// Only tears the session down; it neither clears the stored authenticated device nor
        /// queues a new login check.
        /// </summary>
        public async Task CheckReInstallation()
        {
            await StopNotificationSession();
        }

        /// <summary>
        /// The handlers are detached after the teardown is awaited, so a lock arriving in between
        /// calls StopNotificationSession again, which then only logs that the session is null.
        /// </summary>
        public async Task Stop()
        {
            LogManager.Instance.Write("", "Stop");

            await StopNotificationSession();

            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
        }

        public async Task Reply(string packageName, string key, string text, string phoneNumber, string msgId, string group, string tag)
        {
            if (_notiSession != null)
            {
                await _notiSession.Reply(packageName, key, text, phoneNumber, msgId, group, tag);
            }
        }

        /// <summary>
        /// Group, tag and both tick values go straight to the session; with no session nothing is
        /// resent.
        /// </summary>
        public async Task ResendReply(string group, string tag, long oldTicks, long newTicks)
        {
            if (_notiSession != null)
            {
                _notiSession.ResendReply(group, tag, oldTicks, newTicks);
            }
        }

        /// <summary>
        /// Shared-content threads are only deleted locally. Any other group first asks the phone to
        /// drop the notification by key, then marks the local thread deleted rather than removing
        /// it; if the send throws, the marking is skipped and the exception reaches the caller,
        /// unlike the list overload.
        /// </summary>
        public async Task Remove(string key, string group, string tag)
        {
            LogManager.Instance.Write("", "Remove");
            if (group == NotificationData.SharedContentsGroupName)
            {
                await NotificationDataManager.Instance.DeleteMessage(group, tag);
            }
            else
            {
                await RemoveNotificationCommand.Send(key);
                await NotificationDataManager.Instance.MarkMessageThreadAsDeleted(group, tag);
            }
        }

        /// <summary>
        /// mac defaults to empty and deviceType to Phone, and both go unchanged to the session;
        /// without a session the JSON is dropped.
        /// </summary>
        public async Task SendJsonString(string jsonStr, string mac = "", DeviceType deviceType = DeviceType.Phone)
        {
            if (_notiSession != null)
            {
                await _notiSession.SendJsonString(jsonStr, mac, deviceType);
            }
        }

        /// <summary>
        /// The returned task completes when the task returned by Enqueue completes.
        /// </summary>
        public async Task WaitAndCheckLogin()
        {
            LogManager.Instance.Write("", "WaitAndCheckLogin");

            await _taskQueue.Enqueue(CheckLogin);
        }

        /// <summary>
        /// An empty or whitespace Mac from GetAuthenticatedCompanionDeviceInfo means either no
        /// stored device or a failed lookup. Otherwise a session is started for that address,
        /// unless the current session already has a connected or connecting session for it.
        /// </summary>
        private async Task CheckLogin()
        {
            LogManager.Instance.Write("", "CheckLogin");

            var result = await GetAuthenticatedCompanionDeviceInfo();
            if (!String.IsNullOrWhiteSpace(result.Mac))
            {
                // Phone is authenticated.
                if (!_isSilentAuthenticationRequested)
                {
                    _isSilentAuthenticationRequested = true;

                    if (result.Type == DeviceType.Wearable)
                    {
                        // Removing before adding leaves exactly one subscription even if this
                        // branch runs again; the handler also detaches itself when it fires.
                        MultiAuthenticationManager.Instance.AuthenticationCompleted -= Instance_AuthenticationCompleted;
                        MultiAuthenticationManager.Instance.AuthenticationCompleted += Instance_AuthenticationCompleted;
                        // For a wearable, silent phone authentication is started here, and a
                        // successful result queues another login check through
                        // Instance_AuthenticationCompleted.
                        MultiAuthenticationManager.Instance.StartAuthentication(AuthenticationKind.SilentPhone);
                    }
                }

                // Stops a second session from starting for the same address, for example when an
                // unlock check runs while the session from Start is still up.
                if (_notiSession != null &&
                    (_notiSession.GetConnectedSession(result.Mac) != null || _notiSession.GetConnectingSession(result.Mac) != null))
                {
                    LogManager.Instance.Write($"'{result.Mac}' is already connected!!!");
                }
                else
                {
                    await StartNotificationSession(result);
                    // The network handler is attached only for the WiFi connection type. Detaching
                    // first keeps a single subscription, and StopNotificationSession detaches it.
                    if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.WiFi)
                    {
                        NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
                        NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
                    }
                }
            }
            else
            {
                // Phone is not authenticated.
                LogManager.Instance.Write("No authenticated device");
            }
        }

        private async void NetworkInformation_NetworkStatusChanged(object sender)
        {
            try
            {
                bool isAccesPointChanged = false;
                var connectionProfiles = await NetworkInformation.FindConnectionProfilesAsync(
                    new ConnectionProfileFilter { IsConnected = true });

                // Host names are read once and matched to each profile by adapter id; a profile
                // with no adapter or no matching host name is skipped.
                var hostnames = NetworkInformation.GetHostNames();
                var authentcatedLocalAddress = AuthenticationLocalSettings.AuthenticatedDevice?.LocalAddress;
                LogManager.Instance.Write($"authentcatedLocalAddress : {authentcatedLocalAddress}");
                foreach (var network in connectionProfiles)
                {
                    LogManager.Instance.Write($"ProfileName : {network.ProfileName}");
                    if (network.NetworkAdapter != null)
                    {
                        var hostname =
                            hostnames.FirstOrDefault(
                                x => x.IPInformation?.NetworkAdapter?.NetworkAdapterId == network.NetworkAdapter.NetworkAdapterId);
                        if (hostname != null)
                        {
                            LogManager.Instance.Write($"HostName : {hostname.DisplayName}");
                            if (hostname.DisplayName == AuthenticationLocalSettings.AuthenticatedDevice?.LocalAddress)
                            {
                                isAccesPointChanged = true;
                                break;
                            }
                        }
                    }
                }

                if (!isAccesPointChanged)
                {
                    AuthenticationLocalSettings.AuthenticatedDevice = null;
                    await StopNotificationSession();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : {ex}");
            }
        }

        /// <summary>
        /// Runs once per subscription: it detaches itself first, then queues a login check only on
        /// Success. Any other error code leaves nothing queued to retry.
        /// </summary>
        private async void Instance_AuthenticationCompleted(
            AuthenticationManager sender, AuthenticationCompletedEventArgs args)
        {
            MultiAuthenticationManager.Instance.AuthenticationCompleted -= Instance_AuthenticationCompleted;
            if (args.ErrorCode == CompanionDeviceErrorCode.Success)
            {
                await WaitAndCheckLogin();
            }
        }

        /// <summary>
        /// Turns the parallel per-entry lists into records that share one tag and stores them. An
        /// entry with a non-empty folder guid joins a run of consecutive such entries, whatever
        /// their guid values, and each run becomes one folder record holding FileData children.
        /// Every other entry becomes its own record. All lists are read at the same index i, so
        /// uniqueIds and fileSizes must be at least as long as fileNames, and folder entries also
        /// need relativeFilePaths.
        /// </summary>
        public string AddFileContentsData(string createdTicks, List<string> fileNames, List<ulong> fileSizes = null, List<Guid> fileGuids = null, List<Guid> folderGuids = null, List<string> fileTokens = null, List<Guid> uniqueIds = null, List<string> relativeFilePaths = null, List<string> dropFolderPaths = null, bool isMine = false)
        {
            // The caller's createdTicks becomes the tag of every record and is returned so the
            // caller can find the batch later.
            var tag = createdTicks;
            var notificationDatas = new List<NotificationData>();
            bool isFolder = false;
            bool isFolderOn = false;
            if (isMine)
            {
                // Counts bytes within one folder run only. It is reset at each plain file, and a
                // run always closes just before a plain file or at the list end, so each run
                // starts from zero. Example: a(10), b and c in a folder (20, 30), d(40) gives
                // records a, a folder sized 50, and d.
                ulong totalFileSize = 0;
                NotificationData folderData = null;
                for (int i = 0; i < fileNames.Count; i++)
                {
                    isFolder = false;
                    // With a null folderGuids list no entry counts as a folder.
                    if (folderGuids != null && folderGuids[i]!=Guid.Empty)
                    {
                        isFolder = true;
                        isFolderOn = true;
                    }
                    if (!isFolder)
                    {
                        totalFileSize = 0;
                        var data = CreateTransferNotificationData(fileNames[i], tag, uniqueIds[i], isMine, fileGuids != null ? fileGuids[i].ToString() : string.Empty, fileTokens != null ? fileTokens[i] : string.Empty, fileSizes[i], relativeFilePaths != null ? relativeFilePaths[i] : string.Empty);
                        notificationDatas.Add(data);
                    }
                    else
                    {
                        if (folderData == null)
                        {
                            // When fileNames[i] ends with relativeFilePaths[i], cutting that part
                            // out and appending its first segment yields the top folder's path.
                            // Example: D:\Share\Pics\a.jpg with Pics\a.jpg gives D:\Share\ plus
                            // Pics.
                            string parentName = fileNames[i].Replace(relativeFilePaths[i], "") + relativeFilePaths[i].Split('\\').FirstOrDefault();

                            // The folder record takes its unique id, guid, token and size from the
                            // first entry of the run; the size is replaced with the run total when
                            // the run closes.
                            folderData = CreateTransferNotificationData(
                                parentName,
                                tag,
                                uniqueIds[i],
                                isMine,
                                folderGuids != null ? folderGuids[i].ToString() : string.Empty,
                                fileTokens != null ? fileTokens[i] : string.Empty,
                                fileSizes[i],
                                relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
                                isFolder);
                        }
                        var fileData = FileData.GetFileData(fileNames[i], fileSizes[i], fileGuids != null ? fileGuids[i].ToString() : string.Empty, relativeFilePaths != null ? relativeFilePaths[i] : string.Empty, isMine);
                        folderData.Files.Add(fileData);
                        totalFileSize = totalFileSize + fileSizes[i];
                        // A run closes at the last entry or when the next entry's folder guid is
                        // empty; folderGuids is non-null here because isFolder needed it. The
                        // record is added only at that point, which keeps records in input order.
                        if (fileNames.Count == i + 1)
                        {
                            folderData.FileSize = totalFileSize.ToString();
                            notificationDatas.Add(folderData);
                            folderData = null;
                        }
                        else if (folderGuids[i + 1] == Guid.Empty)
                        {
                            folderData.FileSize = totalFileSize.ToString();
                            notificationDatas.Add(folderData);
                            folderData = null;
                        }
                    }
                }
            }
            else
            {
                // Same grouping for entries not sent from this PC, except that the folder name is
                // only the first segment of the relative path and each record also carries a drop
                // folder path.
                ulong totalFileSize = 0;
                NotificationData folderData = null;
                for (int i = 0; i < fileNames.Count; i++)
                {
                    isFolder = false;
                    if (folderGuids != null && folderGuids[i] != Guid.Empty)
                    {
                        isFolder = true;
                        isFolderOn = true;
                    }
                    if (!isFolder)
                    {
                        totalFileSize = 0;
                        // When dropFolderPaths is non-null and non-empty it is read at index i as
                        // well, so it must then be at least as long as fileNames.
                        var data = CreateTransferNotificationData(
                            fileNames[i],
                            tag,
                            uniqueIds[i],
                            isMine,
                            fileGuids != null ? fileGuids[i].ToString() : string.Empty,
                            fileTokens != null ? fileTokens[i] : string.Empty,
                            fileSizes[i],
                            relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
                            isFolder,
                            dropFolderPaths!=null && dropFolderPaths?.Count > 0 ? dropFolderPaths[i]: string.Empty);

                        notificationDatas.Add(data);
                    }
                    else
                    {
                        if (folderData == null)
                        {
                            // Example: relative path Pics\Trip\a.jpg names the folder record Pics.
                            string parentName = relativeFilePaths[i].Split('\\').FirstOrDefault();
                            folderData = CreateTransferNotificationData(
                                parentName,
                                tag,
                                uniqueIds[i],
                                isMine,
                                folderGuids != null ? folderGuids[i].ToString() : string.Empty,
                                fileTokens != null ? fileTokens[i] : string.Empty,
                                fileSizes[i],
                                relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
                                isFolder, dropFolderPaths != null && dropFolderPaths?.Count > 0 ? dropFolderPaths[i] : string.Empty);
                        }
                        var fileData = FileData.GetFileData(fileNames[i], fileSizes[i], fileGuids != null ? fileGuids[i].ToString() : string.Empty, relativeFilePaths != null ? relativeFilePaths[i] : string.Empty, isMine);
                        folderData.Files.Add(fileData);
                        totalFileSize = totalFileSize + fileSizes[i];
                        
                        if (fileNames.Count == i + 1)
                        {
                            folderData.FileSize = totalFileSize.ToString();
                            notificationDatas.Add(folderData);
                            folderData = null;
                        }
                        else if (folderGuids[i+1] == Guid.Empty)
                        {
                            folderData.FileSize = totalFileSize.ToString();
                            notificationDatas.Add(folderData);
                            folderData = null;
                        }
                    }
                }
            }

            // A single folder record in the batch switches the whole batch to
            // AddDatasWithChildren, so the FileData children are stored as well; otherwise
            // AddDatas is used.
            if (isFolderOn)
            {
                NotificationDataManager.Instance.AddDatasWithChildren(notificationDatas);
            }
            else
            {
                NotificationDataManager.Instance.AddDatas(notificationDatas);
            }
            LogManager.Instance.Write("Done");
            return tag;
        }

        /// <summary>
        /// Builds a deferred File-category record with the shared-contents icon, titled with
        /// RFCommSession.DeviceName as it reads at call time; every argument is passed straight
        /// through.
        /// </summary>
        public NotificationData CreateTransferNotificationData(string fileName, string tag, Guid uniqueId, bool isMine = false, string shareId = "",string fileToken="", ulong fileSize=0, string relativeFilePath= "", bool IsFolderTransfer = false,string dropFolderPath = "")
        {
            var iconUri = $"{NotificationData.SharedContentsToastIconPath}";
            return NotificationData.GetDeferNotificationData($"File shared via {RFCommSession.DeviceName}", fileName, NotificationCategory.File, iconUri, tag, uniqueId, isMine, shareId, fileToken, fileSize, relativeFilePath, dropFolderPath, IsFolderTransfer);
        }

        public async Task CheckFilesExist()
        {
            await NotificationDataManager.Instance.CheckFilesExist();
        }

        public bool CheckFileExist(string content)
        {
            // Blocks the calling thread until the async existence check returns.
            return NotificationDataManager.Instance.CheckFileExist(content).GetAwaiter().GetResult();
        }

        public async Task SaveOgData(Guid id, string title, string description, string url)
        {
            await NotificationDataManager.Instance.SaveOgData(id, title, description, url);
        }

        /// <summary>
        /// Stops and drops the session only when it has a connected phone session, then always
        /// queues a fresh login check. That check skips restarting if the address is already
        /// connected or connecting. Unlike StopNotificationSession, this raises no SessionClosed,
        /// leaves the network handler attached and keeps the silent-authentication flag.
        /// </summary>
        public async Task CheckMac()
        {
            LogManager.Instance.Write("");

            if (_notiSession != null)
            {
                if (_notiSession.GetConnectedSession(DeviceType.Phone) != null)
                {
                    await _notiSession.Stop();
                    _notiSession = null;
                }
            }

            await WaitAndCheckLogin();
        }

        /// <summary>
        /// The network handler is detached and the silent-authentication flag reset even when no
        /// session exists, so the next login check starts over. SessionClosed is queued on the
        /// thread pool before Stop is awaited, so listeners may run while the session is still
        /// stopping.
        /// </summary>
        public async Task StopNotificationSession()
        {
            LogManager.Instance.Write("");
            NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
            _isSilentAuthenticationRequested = false;
            if (_notiSession != null)
            {
                OnSessionClosed();
                await _notiSession.Stop();
                _notiSession = null;
            }
            else
            {
                LogManager.Instance.Write("_notiSession is null!");
            }
        }

        /// <summary>
        /// Mac comes from the stored device's RemoteAddress. Type comes from the first registered
        /// companion device whose DeviceId matches, and stays Phone when there is no match or
        /// configuration. With no stored device, or if the lookup throws before RemoteAddress is
        /// read, Mac stays empty, which CheckLogin treats as not authenticated.
        /// </summary>
        private static async Task<AuthenticatedCompanionDeviceInfoResult> GetAuthenticatedCompanionDeviceInfo()
        {
            var result = new AuthenticatedCompanionDeviceInfoResult();

            var mac = String.Empty;
            var deviceType = DeviceType.Phone;
            try
            {
                var authenticatedDeviceInfo = AuthenticationLocalSettings.AuthenticatedDevice;
                if (authenticatedDeviceInfo != null)
                {
                    var result2 = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.UserAndApp);
                    var companionDevinceInfo = result2.FirstOrDefault(x => x.DeviceId == authenticatedDeviceInfo.DeviceId);
                    if (companionDevinceInfo?.Configuration != null)
                    {
                        deviceType = companionDevinceInfo.Configuration.DeviceType;
                        LogManager.Instance.Write($"BT Address : {companionDevinceInfo.Configuration.BluetoothAddress}");
                    }
                    LogManager.Instance.Write($"Device Type : {deviceType}");
                    mac = authenticatedDeviceInfo.RemoteAddress;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }

            result.Mac = mac;
            result.Type = deviceType;
            return result;
        }

        /// <summary>
        /// An existing session object is reused and started again; only a null field gets a new
        /// NotificationSession.
        /// </summary>
        public async Task StartNotificationSession(AuthenticatedCompanionDeviceInfoResult result)
        {
            if (_notiSession == null)
            {
                _notiSession = new NotificationSession();
            }

            await _notiSession.Start(result);
        }

        /// <summary>
        /// Both flags go to HotspotControlManager.Start, and the returned task completes as soon as
        /// that call returns.
        /// </summary>
        public async Task StartMobileHotspot(bool connect, bool forceConnect)
        {
            HotspotControlManager.Instance.Start(connect, forceConnect);
        }

        /// <summary>
        /// Always stops the hotspot with both flags set to true.
        /// </summary>
        public async Task StopMobileHotspot()
        {
            HotspotControlManager.Instance.Stop(true, true);
        }

        public void MarkMessageThreadAsRead(string group, string tag, bool needEvent)
        {
            if (_notiSession != null)
            {
               _notiSession.MarkMessageThreadAsRead(group, tag, needEvent);
            }
        }

        /// <summary>
        /// True whenever the field holds a session object, including one whose Start is still
        /// running or threw.
        /// </summary>
        public bool IsNotificationSessionStarted()
        {
            if (_notiSession != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the static name from RFCommSession whether or not a session exists.
        /// </summary>
        public string GetConnectedDeviceName()
        {
            return RFCommSession.DeviceName;
        }

        /// <summary>
        /// The cancel flag is reset before the phone is sent the start-member command, so a cancel
        /// left over from an earlier attempt is cleared.
        /// </summary>
        public async Task StartWiFiDirect()
        {
            WiFiDirectConnector.Instance.CanceledForConnecting = false;
            await WidiStartMemberCommand.Send();
        }

        public async Task ConnectWiFiDirect(string name, string id)
        {
            await WiFiDirectConnector.Instance.ConnectAsync(name, id);
        }

        /// <summary>
        /// reason is cast straight to WiFiDirectDisconnectReason. A forced call always
        /// deinitializes, while a non-forced one is skipped while ShareManager reports file sharing
        /// in progress.
        /// </summary>
        public async Task DisconnectWiFiDirect(bool isForced, int reason)
        {
            if (isForced)
            {
                await WiFiDirectConnector.Instance.Deinitialize((WiFiDirectDisconnectReason)reason);
            }
            else
            {
                if (!ShareManager.Instance.IsFileSharing)
                {
                    await WiFiDirectConnector.Instance.Deinitialize((WiFiDirectDisconnectReason)reason);
                }
            }
        }

        /// <summary>
        /// Lock clears the stored authenticated device and stops the session, so the check queued
        /// on unlock finds no device unless something stores one in between. Unlock records the
        /// current ticks under SessionUnlockTime before queuing that check. Other reasons are
        /// ignored, and because this is async void, errors are caught and logged here.
        /// </summary>
        private async void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            try
            {
                LogManager.Instance.Write($"Reason : {e.Reason}");
                switch (e.Reason)
                {
                    case SessionSwitchReason.SessionLock:
                    {
                        AuthenticationLocalSettings.AuthenticatedDevice = null;
                        await StopNotificationSession();
                        break;
                    }
                    case SessionSwitchReason.SessionUnlock:
                    {
                        LocalSettings.SetLocalSettings("SessionUnlockTime", DateTime.Now.Ticks);
                        await WaitAndCheckLogin();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the session for any ending reason; unlike lock, it keeps the stored authenticated
        /// device.
        /// </summary>
        private async void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            try
            {
                LogManager.Instance.Write($"Reason : {e.Reason}");
                await StopNotificationSession();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : {ex.Message}");
            }
        }

        public bool IsFingerPrintRegistered()
        {
            return QuavilorPassService.IsFingerPrintAvailable();
        }

        public ulong GetMACAddressOfPC()
        {
            return BluetoothController.GetLocalBluetoothAddress();
        }

        public bool SetBTDiscovery(bool fEnabled)
        {
            return BluetoothController.SetBTDiscovery(fEnabled);
        }
        
        /// <summary>
        /// Walks the Uninstall subkeys under HKLM in enumeration order and returns the
        /// DisplayVersion of the first one whose DisplayName contains the driver's name. It returns
        /// null when nothing matches or the match has no string version. An error reading one
        /// subkey is logged and the scan moves on.
        /// </summary>
        public string GetFlowDriverVersion()
        {
            string keyString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            using (var uninstallSubKey = Registry.LocalMachine.OpenSubKey(keyString))
            {
                foreach (string skName in uninstallSubKey.GetSubKeyNames())
                {
                    using (var subKey = uninstallSubKey.OpenSubKey(skName))
                    {
                        try
                        {
                            string registryDisplayName = subKey.GetValue("DisplayName") as string;
                            string registryDisplayVersion = subKey.GetValue("DisplayVersion") as string;

                            if (registryDisplayName != null && registryDisplayName.Contains("Quavilor Flow Driver"))
                            {                                
                                return registryDisplayVersion;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogManager.Instance.Write($"Exception : {ex.Message}");
                        }
                    }
                }
            }
            return null;
        }
        public bool IsFolderAccessible(string path)
        {
            return FileManager.CanCreate(path);
        }
        public bool IsFileExist(string path)
        {
            return FileManager.IsFileExist(path);
        }

        public long GetFileSize(string path)
        {
            return FileManager.GetFileSize(path);
        }

        public void SetIsRemovedFile(string id, bool isRemoved)
        {
            // id must be a Guid string; Guid.Parse throws otherwise, and nothing here catches it.
            NotificationDataManager.Instance.SetIsRemovedFile(Guid.Parse(id), isRemoved);
        }

        public async Task RequestFileTransferFromPhoneToPCTest(string id, string fileType, int count)
        {
            await TransferPhoneToPCTestCommand.Send(id, fileType, count);
        }

        public void OnSessionClosed()
        {
            // Task.Run makes raising fire-and-forget: handlers run on the thread pool, their
            // exceptions never reach the caller, and the args passed are null rather than
            // EventArgs.Empty.
            Task.Run(() => SessionClosed?.Invoke(this, null));
        }

        public void OnNotificationDataUpdated(List<Guid> ids, SQLiteCommandType commandType, NotificationDataType notificationType)
        {
            // The args are built inside the task and hold the caller's ids list itself, so changes
            // the caller makes to it afterwards can be seen by handlers.
            Task.Run(() => NotificationDataUpdated?.Invoke(this, new NotificationDataUpdatedEventArgs(ids, commandType, notificationType)));
        }

        public void OnDeleteEnrollmentReceived()
        {
            Task.Run(() => DeleteEnrollmentReceived?.Invoke(this, null));
        }

        public event EventHandler<FileSystemEventArgs> FileSystemChanged;
        /// <summary>
        /// Holds one entry per drive for each registered file name. It is null until the first
        /// RegisterFileWatcher and again after DeregisterFileWatcher with isAll.
        /// </summary>
        private List<FileSystemWatcher> _fileWatchers;

        /// <summary>
        /// Watchers already registered for the same name are removed first, so registering a name
        /// twice leaves one set. A watcher is then added for each drive from DriveInfo.GetDrives. A
        /// drive whose setup fails adds a null entry, which DeregisterFileWatcher skips. If a later
        /// step throws, the watchers added so far stay in the list.
        /// </summary>
        public void RegisterFileWatcher(string fileName)
        {
            LogManager.Instance.Write($"fileName : {fileName}");
            try
            {
                if (_fileWatchers == null)
                {
                    _fileWatchers = new List<FileSystemWatcher>();                    
                }
                DeregisterFileWatcher(false, fileName);
                foreach (var drive in DriveInfo.GetDrives())
                {
                    var watcher = RegisterFileWatcherForPath(fileName, drive.Name);
                    _fileWatchers.Add(watcher);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message} ");
            }
        }

        /// <summary>
        /// Watches the whole tree under path for names matching fileName as a filter pattern,
        /// raising only Created and Changed events; renames and deletions are not hooked.
        /// EnableRaisingEvents is set last, so events start only after every earlier setting
        /// succeeded. On any error the watcher is disposed and null is returned.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public FileSystemWatcher RegisterFileWatcherForPath(string fileName, string path)
        {
            LogManager.Instance.Write($"fileName : {fileName}, path : {path}");
            var fileWatcher = new FileSystemWatcher();
            try
            {
                fileWatcher.Path = path;
                fileWatcher.IncludeSubdirectories = true;
                fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
                fileWatcher.Filter = fileName;
                fileWatcher.Created += OnFileSystemChanged;
                fileWatcher.Changed += OnFileSystemChanged;
                fileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message} ");
                if (fileWatcher != null)
                {
                    fileWatcher.Dispose();
                    fileWatcher = null;
                }
            }
            return fileWatcher;
        }

        private void OnFileSystemChanged(object sender, FileSystemEventArgs e)
        {
            // Passes the watcher through as sender; each event gets its own thread-pool task, so
            // handlers may run concurrently and out of order.
            Task.Run(() => FileSystemChanged?.Invoke(sender, e));
        }

        /// <summary>
        /// With isAll set, every watcher is unhooked, disposed and the list dropped, so
        /// RegisterFileWatcher rebuilds it later. Otherwise every watcher whose Filter equals
        /// fileName is removed. An empty fileName does nothing.
        /// </summary>
        public void DeregisterFileWatcher(bool isAll, string fileName)
        {
            try
            {
                LogManager.Instance.Write($"isAll : {isAll}, fileName : {fileName}");
                if (_fileWatchers != null)
                {
                    if (isAll)
                    {
                        foreach (var watcher in _fileWatchers)
                        {
                            if (watcher != null)
                            {
                                watcher.Changed -= OnFileSystemChanged;
                                watcher.Created -= OnFileSystemChanged;
                                watcher.EnableRaisingEvents = false;
                                watcher.Dispose();
                            }
                        }
                        _fileWatchers.Clear();
                        _fileWatchers = null;
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(fileName))
                        {
                            // ToList takes a snapshot of the matches, so removing items from
                            // _fileWatchers inside the loop doesn't break the enumeration.
                            foreach (FileSystemWatcher watcher in _fileWatchers.Where(f => f != null && f.Filter == fileName).ToList())
                            {
                                watcher.Changed -= OnFileSystemChanged;
                                watcher.Created -= OnFileSystemChanged;
                                watcher.EnableRaisingEvents = false;
                                watcher.Dispose();                                
                                _fileWatchers.Remove(watcher);
                            }
                        }
                    }                    
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message} ");
            }
        }
        public void RemoveFile(string fullPath)
        {
            // Passes fullPath straight to FileManager; no existence check is made here.
            FileManager.RemoveFile(fullPath);
        }
    }
}
