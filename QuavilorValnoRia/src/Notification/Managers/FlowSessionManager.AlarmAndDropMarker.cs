/*
 * Adds several operations to the session manager. A reply message is forwarded to the other Reply
 * overload when a notification session exists. Wi-Fi Direct is started unless a connection is
 * already in progress. A per-app alarm setting is stored and, if asked, sent to the phone. A
 * file-watcher check turns a marker file dropped into some folder into the current drop folder.
 */
using Microsoft.Win32;
using Quavilor.Data.SQLite;
using Quavilor.Devices.Bluetooth;
using Quavilor.Foundation;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.Storage;
using Quavilor.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace Quavilor.ValnoRia.Notification.Managers
{
	public partial class FlowSessionManager
	{
		/// <summary>
		/// Compared with the file name of each watched path; a copy with the same name in the local
		/// folder is deleted together with the dropped one.
		/// </summary>
		private static readonly string tempFileName = "~ValnoRia.tmp";

		public async Task Reply(NotificationReplyMessage notificationReplyMessage)
		{
			// Without a notification session the reply is dropped, with no error and no log entry.
			if (_notiSession != null)
			{
				await Reply(notificationReplyMessage.PackageName, notificationReplyMessage.Key, notificationReplyMessage.Content, notificationReplyMessage.PhoneNumber, notificationReplyMessage.MsgId, notificationReplyMessage.Group, notificationReplyMessage.Tag);
			}
		}

		public async Task ConnectWiFiDirect()
		{
			// While a connection attempt is already running, a call does nothing.
			if (!WiFiDirectConnector.Instance.IsWiFiDirectConnecting)
			{
				await StartWiFiDirect();
			}

        }

		public async Task SetNotificationAlarm(string flowKey, string packageName, bool isAlarmOff, bool sendCommand)
		{
			// The local store is updated whether or not sendCommand is set, so a failure in Send
			// leaves the local change in place.
			NotificationDataManager.Instance.SetNotificationAlarm(flowKey, packageName, isAlarmOff);
			if (sendCommand)
			{
				await RegisterNotificationAlarmCommand.Send(flowKey, packageName, isAlarmOff);
			}
		}

		#region Phone-PC Transfer Test
		#endregion
		#region 이벤트 될 대상 함수들
		#endregion
		#region File Watcher

		private void CheckSmartViewDropTempFile(string fullPath)
		{
			// The folder comparison below uses string.Equals, which is ordinal and case-sensitive,
			// so a path that differs from the local folder only in letter case is not skipped.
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

				// The share manager is updated before DropFolder changes, and the log line after
				// the assignment records the new folder.
				ShareManager.Instance.SetDropProcessInformation();

				FlowFolders.DropFolder = dirPath; //SmartView drag&drop은 Flow drag&drop을 지원하지 않음, 임시로 처리
				LogManager.Instance.Write("Drop target folder : " + FlowFolders.DropFolder);
			}
		}

		private void RemoveTempFiles(string fullPath)
		{
			//delete tempFiles
			FileManager.RemoveFile(fullPath);
			// This path is built from LocalFolder and the marker name, so the local copy is
			// removed whichever folder raised the event.
			FileManager.RemoveFile(Path.Combine(FlowFolders.LocalFolder, tempFileName));
		}

		#endregion
	}
}
