using Microsoft.Win32;
using Quavilor.Data.SQLite;
using Quavilor.Devices.Bluetooth;
using Quavilor.Devices.Network;
using Quavilor.Foundation;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Networking;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Resources;
using Quavilor.Storage;
using Quavilor.SupportUtility;
using Quavilor.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking.Proximity;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace Quavilor.ValnoRia.Notification.Managers
{
	public class FlowSessionManager
	{
		private static readonly string tempFileName = "~ValnoRia.tmp";

		private static FlowSessionManager _instance = null;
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

		public event EventHandler SessionClosed;

		public event EventHandler<NotificationDataUpdatedEventArgs> NotificationDataUpdated;

		public event EventHandler<FileSystemEventArgs> FileSystemChanged;

		public event EventHandler DeleteEnrollmentReceived;

		private NotificationSession _notiSession = null;

		public async Task Start()
		{
			LogManager.Instance.Write();

			AppServiceManager.SetNotificationSessionInfos();

			AppServiceManager.RunCleanUpService();

			// 2019.03.14 Shutdown, restart 시 stop, start 명령 수신 못하고 app 종료 되던 문제 수정 (현재 로직에 session stop 하도록 추가)
			SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
			// Start and Stop must be paired. Each extra Start subscribes these handlers again, and
			// each Stop removes only one subscription.
			SystemEvents.SessionEnding += SystemEvents_SessionEnding;

			await WaitAndCheckLogin();
		}

		public void UpdateNotificationSessionInfos(bool needEvent = true)
		{
			if (_notiSession != null)
			{
				_notiSession.UpdateNotificationSessionInfos(needEvent);
			}
		}

		public async Task Remove(List<Guid> ids, NotificationDataType notificationType, List<string> keys, bool needUpdate = false)
		{
			// Local rows are deleted before any command is sent, so they stay deleted even if
			// sending fails below.
			await NotificationDataManager.Instance.DeleteMessages(ids);

			// 2018.12.06 Notification information에 flowKey 정보가 없음
			// flowKey를 이용해 PC에 삭제 명령 전달

			try
			{
				// Only the Notifications type asks the phone to remove its entries. A null keys
				// list skips that step without failing.
				if (notificationType == NotificationDataType.Notifications)
				{
					if (keys != null)
					{
						//2020.3.11 Call Center 발신벨소리 NotificationListener 미지원. Null 처리 추가
						foreach (var key in keys)
						{
							await RemoveNotificationCommand.Send(key);
						}
					}
				}
			}
			catch (Exception)
			{
				LogManager.Instance.Write("failed to send RemoveNotificationCommand");
			}
			if (needUpdate)
			{
				OnNotificationDataUpdated(ids, SQLiteCommandType.Delete, notificationType);
			}
		}

		public async Task Stop()
		{
			LogManager.Instance.Write();
			await StopNotificationSession();

			SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
			SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
		}

		public async Task Reply(NotificationReplyMessage notificationReplyMessage)
		{
			if (_notiSession != null)
			{
				await _notiSession.Reply(notificationReplyMessage);
			}
		}

		public async Task ResendReply(string group, string tag, long oldTicks, long newTicks)
		{
			if (_notiSession != null)
			{
				_notiSession.ResendReply(group, tag, oldTicks, newTicks);
			}
		}

		public async Task Remove(string key, string group, string tag)
		{
			LogManager.Instance.Write();
			// Shared-content entries exist only on this PC and are deleted outright. Other threads
			// are removed on the phone and only marked as deleted here.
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

		public async Task SendJsonString(string jsonStr, string mac = "")
		{
			if (_notiSession != null)
			{
				await _notiSession.SendJsonString(jsonStr, mac);
			}
		}

		/// <summary>
		/// Every login check, whether from Start, CheckMac or unlock, goes through this single
		/// queue, which is constructed with 1.
		/// </summary>
		private TaskQueue _taskQueue = new TaskQueue(1);

		public async Task WaitAndCheckLogin()
		{
			LogManager.Instance.Write();
			await _taskQueue.Enqueue(CheckLogin);
		}

		private async Task CheckLogin()
		{
			LogManager.Instance.Write();

			AuthenticatedCompanionDeviceInfoResult result = GetAuthenticatedCompanionDeviceInfo();
			if (!string.IsNullOrWhiteSpace(result.Mac))
			{
				// A second start for a device that is already connected or still connecting
				// returns early. Lock/unlock and CheckMac can all queue a check while a session is
				// coming up.
				if (_notiSession != null && (_notiSession.GetConnectedSession(result.Mac) != null || _notiSession.GetConnectingSession(result.Mac) != null))
				{
					LogManager.Instance.Write("'" + result.Mac + "' is already connected!!!");
					return;
				}
				await StartNotificationSession(result);
			}
			else
			{
				LogManager.Instance.Write("No authenticated device");
			}
		}

		/// <summary>
		/// fileNames, fileSizes and uniqueIds are indexed for every entry, so they must be non-null
		/// and at least as long as fileNames. Any other list that is passed must line up with
		/// fileNames index by index. Every entry shares the returned tag.
		/// </summary>
		public string AddFileContentsData(string createdTicks, List<string> fileNames, List<ulong> fileSizes = null, List<Guid> fileGuids = null, List<Guid> folderGuids = null, List<string> fileTokens = null, List<Guid> uniqueIds = null, List<string> relativeFilePaths = null, List<string> dropFolderPaths = null, bool isMine = false)
		{
			string tag = createdTicks;

			List<NotificationData> datas = new List<NotificationData>();
			bool isExistFolder = false;
			bool isFolderData = false;
			Guid curFolderGuid = Guid.Empty;
			ulong storageSize = 0;
			NotificationData folderData = null;

			if (isMine)
			{
				for (int i = 0; i < fileNames.Count; i++)
				{
					isExistFolder = false;
					if (folderGuids != null)
					{
						if (folderGuids[i] != Guid.Empty)
						{
							isExistFolder = true;
							isFolderData = true;
							if (curFolderGuid == Guid.Empty)
								curFolderGuid = folderGuids[i];
						}
					}

					if (!isExistFolder)
					{
						storageSize = 0;
						NotificationData data = CreateTransferNotificationData(fileNames[i], tag, uniqueIds[i], isMine,
							fileGuids != null ? fileGuids[i].ToString() : string.Empty,
							fileTokens != null ? fileTokens[i] : string.Empty,
							fileSizes[i],
							relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
							isExistFolder);

						datas.Add(data);
					}
					else
					{
						if (folderData == null)
						{
							string displayName = string.Empty;
							if (relativeFilePaths != null)
							{
								// The sent-side folder name is the absolute part of the file path
								// plus the first segment of the relative path. For example,
								// "C:\Share\Docs\a.txt" with relative "Docs\a.txt" gives
								// "C:\Share\" + "Docs" = "C:\Share\Docs".
								displayName = fileNames[i].Replace(relativeFilePaths[i], "") + relativeFilePaths[i].Split('\\').FirstOrDefault();
							}
							//create group info with folder guid
							folderData = CreateTransferNotificationData(displayName, tag, uniqueIds[i], isMine,
							folderGuids[i].ToString(),
							fileTokens != null ? fileTokens[i] : string.Empty,
							fileSizes[i],
							relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
							isExistFolder);
						}

						// add file list to group info
						FileData file = FileData.GetFileData(fileNames[i],
							fileSizes[i], fileGuids != null ? fileGuids[i].ToString() : string.Empty, relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
							isMine, string.Empty);
						folderData.Files.Add(file);
						//add file size
						storageSize += fileSizes[i];

						if (fileNames.Count == (i + 1))
						{
							curFolderGuid = Guid.Empty;
							// The group's size is the sum of its member files rather than the size
							// passed when the group was created. For example, 100 + 250 is stored
							// as "350".
							folderData.FileSize = storageSize.ToString();
							datas.Add(folderData);
							folderData = null;
						}
						else if (folderGuids[i + 1] == Guid.Empty || folderGuids[i + 1] != curFolderGuid)
						{
							curFolderGuid = Guid.Empty;
							folderData.FileSize = storageSize.ToString();
							datas.Add(folderData);
							folderData = null;
						}
					}
				}
			}
			else
			{
				for (int i = 0; i < fileNames.Count; i++)
				{
					isExistFolder = false;
					if (folderGuids != null)
					{
						if (folderGuids[i] != Guid.Empty)
						{
							isExistFolder = true;
							isFolderData = true;
							if (curFolderGuid == Guid.Empty)
								curFolderGuid = folderGuids[i];
						}
					}

					if (!isExistFolder)
					{
						storageSize = 0;
						NotificationData data = CreateTransferNotificationData(fileNames[i], tag, uniqueIds[i], isMine,
							fileGuids != null ? fileGuids[i].ToString() : string.Empty,
							fileTokens != null ? fileTokens[i] : string.Empty,
							fileSizes[i],
							relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
							isExistFolder,
							dropFolderPaths?.Count > 0 ? dropFolderPaths[i] : string.Empty);

						datas.Add(data);
					}
					else
					{
						if (folderData == null)
						{
							// The received-side folder name is only the first relative segment, so
							// "Docs\a.txt" gives "Docs". Without relative paths the name is empty.
							string displayName = relativeFilePaths != null ? relativeFilePaths[i].Split('\\').FirstOrDefault() : string.Empty;
							//create group info with folder guid
							folderData = CreateTransferNotificationData(displayName, tag, uniqueIds[i], isMine,
							folderGuids[i].ToString(),
							fileTokens != null ? fileTokens[i] : string.Empty,
							fileSizes[i],
							relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
							isExistFolder,
							dropFolderPaths?.Count > 0 ? dropFolderPaths[i] : string.Empty);
						}

						// add file list to group info
						FileData file = FileData.GetFileData(fileNames[i],
							fileSizes[i], fileGuids != null ? fileGuids[i].ToString() : string.Empty, relativeFilePaths != null ? relativeFilePaths[i] : string.Empty,
							isMine, string.Empty);
						folderData.Files.Add(file);
						//add file size
						storageSize += fileSizes[i];

						if (fileNames.Count == (i + 1))
						{
							curFolderGuid = Guid.Empty;
							folderData.FileSize = storageSize.ToString();
							datas.Add(folderData);
							folderData = null;
						}
						else if (folderGuids[i + 1] == Guid.Empty || folderGuids[i + 1] != curFolderGuid)
						{
							curFolderGuid = Guid.Empty;
							folderData.FileSize = storageSize.ToString();
							datas.Add(folderData);
							folderData = null;
						}
					}
				}
			}

			// Once any entry belongs to a folder, the whole batch takes the children-aware path,
			// so the Files lists of the groups are stored too.
			if (isFolderData)
			{
				NotificationDataManager.Instance.AddDatasWithChildren(datas);
			}
			else
			{
				NotificationDataManager.Instance.AddDatas(datas);
			}

			LogManager.Instance.Write("Done");

			return tag;
		}

		public NotificationData CreateTransferNotificationData(string fileName, string tag, Guid uniqueId,
			bool isMine = false, string shareId = "", string fileToken = "", ulong fileSize = 0, string relativeFilePath = "",
			bool IsFolderTransfer = false, string dropFolderPath = "")
		{
			var iconPath = NotificationData.SharedContentsToastIconPath;

			return NotificationData.GetDeferNotificationData($"File shared via {RFCommSession.DeviceName}", fileName, NotificationCategory.File, iconPath, tag, uniqueId, isMine, shareId, fileToken, fileSize, relativeFilePath, dropFolderPath, IsFolderTransfer);
		}

		public async Task CheckFilesExist()
		{
			await NotificationDataManager.Instance.CheckFilesExist();
		}

		public bool CheckFileExist(string content)
		{
			// This blocks the calling thread until the asynchronous check completes.
			return NotificationDataManager.Instance.CheckFileExist(content).GetAwaiter().GetResult();
		}

		public async Task SaveOgData(Guid id, string title, string description, string url)
		{
			await NotificationDataManager.Instance.SaveOgData(id, title, description, url);
		}

		public async Task CheckMac()
		{
			LogManager.Instance.Write();
			// The session is stopped only when it has a connected session. In every case a new
			// login check is queued afterwards.
			if (_notiSession != null && _notiSession.GetConnectedSession() != null)
			{
				await _notiSession.Stop();
				_notiSession = null;
			}
			await WaitAndCheckLogin();
		}

		public async Task StopNotificationSession()
		{
			LogManager.Instance.Write();
			if (_notiSession != null)
			{
				// Handlers run on the thread pool and may run while Stop is still in progress. The
				// field is cleared only after Stop completes.
				OnSessionClosed();
				await _notiSession.Stop();
				_notiSession = null;
			}
			else
			{
				LogManager.Instance.Write("_notiSession is null!");
			}
		}

		private static AuthenticatedCompanionDeviceInfoResult GetAuthenticatedCompanionDeviceInfo()
		{
			var result = new AuthenticatedCompanionDeviceInfoResult();

			// The MAC stays empty when no device is stored or the lookup throws, and CheckLogin
			// then only logs.
			var mac = "";
			try
			{
				var authenticatedDeviceInfo = AuthenticationLocalSettings.AuthenticatedDevice;
				if (authenticatedDeviceInfo != null)
				{
					var curDevice = RegistrationManager.FindCompanionDevices().FirstOrDefault(x => x.DeviceId == authenticatedDeviceInfo.DeviceId);

					mac = authenticatedDeviceInfo.RemoteAddress;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}

			result.Mac = mac;
			return result;
		}

		public async Task StartNotificationSession(AuthenticatedCompanionDeviceInfoResult result)
		{
			// An existing session object is reused, and Start is called on it again.
			if (_notiSession == null)
			{
				_notiSession = new NotificationSession();
			}
			await _notiSession.Start(result);
		}

		public async Task StartMobileHotspot(bool connect, bool forceConnect)
		{
			HotspotControlManager.Instance.Start(connect, forceConnect);
		}

		public async Task StopMobileHotspot()
		{
			HotspotControlManager.Instance.Stop();
		}

		public void MarkMessageThreadAsRead(string group, string tag, bool needEvent)
		{
			if (_notiSession != null)
			{
				_notiSession.MarkMessageThreadAsRead(group, tag, needEvent);
			}
		}

		public bool IsNotificationSessionStarted()
		{
			if (_notiSession != null)
			{
				return true;
			}
			return false;
		}

		public string GetConnectedDeviceName()
		{
			return RFCommSession.DeviceName;
		}

		public async Task ConnectWiFiDirect()
		{
			if (!WiFiDirectConnector.Instance.IsWiFiDirectConnecting)
			{
				await WiFiDirectConnector.Instance.Initialize(false);
			}

        }

		public async Task DisconnectWiFiDirect(bool isForced, int reason)
		{
			if (isForced)
			{
				await WiFiDirectConnector.Instance.Deinitialize((WiFiDirectDisconnectReason)reason);
			}
			else if (!(ShareManager.Instance.IsFileSharing || ClipboardManager.Instance.IsClipboardOn))
			{
				await WiFiDirectConnector.Instance.Deinitialize((WiFiDirectDisconnectReason)reason);
			}
		}

		/// <summary>
		/// This is async void, so every exception is caught inside. An exception that escaped would
		/// be rethrown on the event thread and could end the process.
		/// </summary>
		private async void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			try
			{
				LogManager.Instance.Write("Reason : " + e.Reason.ToString());
				switch (e.Reason)
				{
					case SessionSwitchReason.SessionLock:
						// Lock clears the stored device and stops the session. Unlock stores the
						// current local time in ticks and queues a new login check.
						AuthenticationLocalSettings.AuthenticatedDevice = null;
                        //2019.10.18 sleep 후(rfcomm은 종료되지만 blueooth rf disconnected event는 발생하지 않음) AuthenticatedDevice 정보가 비워지는 문제 (Resume 후 Flow UI에서 QC 화면으로 넘어감)
                        //2019.10.18 SessionLock 되는 상황이 발생하면 notification session을 종료하도록 변경, SessionUnlock 발생하면 다시 notification session 시작
                        await StopNotificationSession();
						break;

					case SessionSwitchReason.SessionUnlock:
						LocalSettings.SetLocalSettings("SessionUnlockTime", DateTime.Now.Ticks);
						await WaitAndCheckLogin();
						break;

					default:
						break;
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}
		}

		/// <summary>
		/// On logoff or shutdown the session is stopped here, because the app may end before a
		/// normal stop arrives.
		/// </summary>
		private async void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
		{
			try
			{
				LogManager.Instance.Write("Reason : " + e.Reason.ToString());
				await StopNotificationSession();
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message);
			}
		}

		public ulong GetMACAddressOfPC()
		{
			return BluetoothController.GetLocalBluetoothAddress();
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
			// Guid.Parse throws FormatException when id is not a valid GUID.
			NotificationDataManager.Instance.SetIsRemovedFile(Guid.Parse(id), isRemoved);
		}

		public async Task SetNotificationAlarm(string flowKey, string packageName, bool isAlarmOff, bool sendCommand)
		{
			NotificationDataManager.Instance.SetNotificationAlarm(flowKey, packageName, isAlarmOff);
			if (sendCommand)
			{
				await RegisterNotificationAlarmCommand.Send(flowKey, packageName, isAlarmOff);
			}
		}

		#region Phone-PC Transfer Test

		public async Task RequestFileTransferFromPhoneToPCTest(string id, string fileType, int count)
		{
			await TransferPhoneToPCTestCommand.Send(id, fileType, count);
		}

		#endregion

		#region 이벤트 될 대상 함수들

		public void OnSessionClosed()
		{
			// Event raising is not awaited, and handlers run on the thread pool. Subscribers must
			// marshal to the UI thread themselves.
			Task.Run(() =>
			{
				if (SessionClosed != null)
				{
					SessionClosed(this, null);
				}
			});
		}

		public void OnNotificationDataUpdated(List<Guid> ids, SQLiteCommandType commandType, NotificationDataType notificationType)
		{
			Task.Run(() =>
			{
				if (NotificationDataUpdated != null)
				{
					NotificationDataUpdated(this, new NotificationDataUpdatedEventArgs(ids, commandType, notificationType));
				}
			});
		}


		public void OnDeleteEnrollmentReceived()
		{
			Task.Run(() =>
			{
				if (DeleteEnrollmentReceived != null)
				{
					DeleteEnrollmentReceived(this, null);
				}
			});
		}

		#endregion

		#region File Watcher

		private List<FileSystemWatcher> _fileWatchers = null;

		public void RegisterFileWatcher(string fileName)
		{
			try
			{
				if (_fileWatchers == null)
				{
					_fileWatchers = new List<FileSystemWatcher>();
				}
				// Watchers already registered for this name are removed first, so each drive keeps
				// at most one watcher per name.
				DeregisterFileWatcher(false, fileName);

				// Every drive is tried. A drive whose root cannot be watched yields null from the
				// call below and is skipped.
				DriveInfo[] allDrives = DriveInfo.GetDrives();
				foreach (DriveInfo driveInfo in allDrives)
				{
					var watcher = RegisterFileWatcherForPath(fileName, driveInfo.Name);
					if (watcher != null)
					{
						_fileWatchers.Add(watcher);
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message + " ");
			}
		}
		/// <summary>
		/// get file watcher for new file  
		/// </summary>
		/// <param name="fileName">searching files to watch</param>
		/// <param name="path">path</param>
		[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
		public FileSystemWatcher RegisterFileWatcherForPath(string fileName, string path)
		{
			LogManager.Instance.Write("fileName : " + fileName + ", path : " + path);
			FileSystemWatcher watcher = new FileSystemWatcher();
			try
			{
				watcher.Path = path;
				watcher.IncludeSubdirectories = true;
				// Created and Changed are both handled for LastWrite, FileName and DirectoryName,
				// so one marker file can raise the handler more than once.
				watcher.NotifyFilter = NotifyFilters.LastWrite;
				watcher.NotifyFilter = watcher.NotifyFilter | NotifyFilters.DirectoryName;
				watcher.NotifyFilter = watcher.NotifyFilter | NotifyFilters.FileName;
				watcher.Filter = fileName;
				watcher.Created += new FileSystemEventHandler(OnFileSystemChanged);
				watcher.Changed += new FileSystemEventHandler(OnFileSystemChanged);
				watcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message + " ");
				// A watcher that failed setup is disposed, and null is returned so the caller does
				// not keep it.
				if (watcher != null)
				{
					watcher.Dispose();
					watcher = null;
				}
			}
			return watcher;
		}

		private void OnFileSystemChanged(object sender, FileSystemEventArgs e)
		{
			CheckSmartViewDropTempFile(e.FullPath);

			Task.Run(() =>
			{
				if (FileSystemChanged != null)
				{
					FileSystemChanged(sender, e);
				}
			});
        }

		private void CheckSmartViewDropTempFile(string fullPath)
		{
			var dirPath = Path.GetDirectoryName(fullPath);
			// Events inside the local folder are ignored, so the app's own copy of the marker
			// there never becomes the drop target.
			if (dirPath.Equals(FlowFolders.LocalFolder))
				return;

			// The marker's directory becomes the drop folder after both the dropped marker and the
			// local copy are removed.
			if (Path.GetFileName(fullPath).Equals(tempFileName))
			{
				RemoveTempFiles(fullPath);

				ShareManager.Instance.SetDropProcessInformation();

				FlowFolders.DropFolder = dirPath; //SmartView drag&drop은 Flow drag&drop을 지원하지 않음, 임시로 처리
				LogManager.Instance.Write("Drop target folder : " + FlowFolders.DropFolder);
			}
		}

		private void RemoveTempFiles(string fullPath)
		{
			//delete tempFiles
			FileManager.RemoveFile(fullPath);
			FileManager.RemoveFile(Path.Combine(FlowFolders.LocalFolder, tempFileName));
		}

		public void DeregisterFileWatcher(bool isAll, string fileName)
		{
			try
			{
				LogManager.Instance.Write(string.Format("isAll : {0}, fileName : {1}", isAll, fileName));
				if (_fileWatchers != null)
				{
					if (isAll)
					{
						LogManager.Instance.Write(string.Format("_fileWatchers count : {0}", _fileWatchers.Count));
						foreach (FileSystemWatcher watcher in _fileWatchers)
						{
							if (watcher != null)
							{
								watcher.Changed -= new FileSystemEventHandler(OnFileSystemChanged);
								watcher.Created -= new FileSystemEventHandler(OnFileSystemChanged);
								watcher.EnableRaisingEvents = false;
								watcher.Dispose();
							}
						}

						// After isAll the list is null, and RegisterFileWatcher creates it again.
						_fileWatchers.Clear();
						_fileWatchers = null;
					}
					else if (!string.IsNullOrEmpty(fileName))
					{
						// Watchers are matched by their exact Filter string.
						var sameFileNameWatchers = _fileWatchers.Where(f => f.Filter == fileName);
						if (sameFileNameWatchers.Any())
						{
							LogManager.Instance.Write(string.Format("sameFileNameWatchers count : {0}", sameFileNameWatchers.Count()));
							foreach (FileSystemWatcher watcher in sameFileNameWatchers)
							{
								watcher.Changed -= new FileSystemEventHandler(OnFileSystemChanged);
								watcher.Created -= new FileSystemEventHandler(OnFileSystemChanged);
								watcher.EnableRaisingEvents = false;
								watcher.Dispose();
							}
							_fileWatchers.RemoveAll(w => sameFileNameWatchers.Contains(w));
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex.Message + " ");
			}
		}

		public void RemoveFile(string fullPath)
		{
			FileManager.RemoveFile(fullPath);
		}

		#endregion
	}
}
