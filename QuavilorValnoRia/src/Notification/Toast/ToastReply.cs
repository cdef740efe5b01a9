/*
 * Passes the results of toast actions on through two files in the app's local folder. Each Send
 * helper builds a JSON string with FlowMessage and funnels into SendJson. SendJson writes the
 * encrypted payload to reply_result.txt and then a timestamp to reply_trigger.txt.
 * IsReplyTaskAvailable reports whether a background task named ReplyTask is registered.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.Security.Cryptography;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.DataContracts;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Notification.Toast
{
    public static class ToastReply
    {
        private static readonly string ReplyTaskName = "ReplyTask";

        public static async Task SendAlarm(string result)
        {
            await SendJson(FlowMessage.ToAlarmJsonString(result));
        }

        public static async Task SendCall(string result)
        {
            await SendJson(FlowMessage.ToCallJsonString(result));
        }

        /// <summary>
        /// Start passes the caller's force flag, while Stop always sends false with force fixed to
        /// true.
        /// </summary>
        public static async Task SendHotspotStart(bool force)
        {
            await SendJson(FlowMessage.ToHotspotJsonString(true, force));
        }

        public static async Task SendHotspotStop()
        {
            await SendJson(FlowMessage.ToHotspotJsonString(false, true));
        }

        public static async Task SendReply(string packageName, string key, string text, string phoneNumber, string msgId, string group, string tag)
        {
            // The final argument is always 0L from this path.
            await SendJson(FlowMessage.ToReplyJsonString(packageName, key, text, phoneNumber, msgId, group, tag, 0L));
        }

        public static async Task SendJson(string jsonString)
        {
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;

            await SendJson(jsonString, localFolder);
        }

        /// <summary>
        /// Only the exact, case-sensitive value "Block" changes anything, and it can only turn the
        /// block on. The body has no await, so it completes synchronously.
        /// </summary>
        public static async Task SetClipboardOption(string action)
        {
            if (action == "Block")
            {
                NotificationLocalSettings.IsBlockClipboardToast = true;
            }
        }

        /// <summary>
        /// The payload file is written, flushed and closed before the trigger file is touched, so
        /// the payload is complete by the time the trigger changes.
        /// </summary>
        public static async Task SendJson(string jsonString, StorageFolder localFolder)
        {
            // ReplaceExisting discards the previous payload, so each call leaves exactly one
            // result in the file.
            StorageFile file = await localFolder.CreateFileAsync("reply_result.txt", CreationCollisionOption.ReplaceExisting);
            file = await localFolder.GetFileAsync("reply_result.txt");

            IRandomAccessStream localStream = null;
            try
            {
                localStream = await file.OpenAsync(FileAccessMode.ReadWrite);
                // The JSON is encrypted first, and the encrypted string is what gets UTF-8 encoded
                // and stored.
                string text = AesCryptography.Encrypt(jsonString);
                byte[] textBytes = Encoding.UTF8.GetBytes(text);
                await localStream.WriteAsync(textBytes.AsBuffer());
                await localStream.FlushAsync();
            }
            finally
            {
                // Disposal runs even when the write throws. That exception still propagates, so
                // the trigger file is then not rewritten.
                localStream?.Dispose();
                localStream = null;
            }

            file = await localFolder.CreateFileAsync("reply_trigger.txt", CreationCollisionOption.ReplaceExisting);
            file = await localFolder.GetFileAsync("reply_trigger.txt");

            localStream = null;
            try
            {
                localStream = await file.OpenAsync(FileAccessMode.ReadWrite);
                // The current local time in the culture's default format gives the trigger file
                // new content on each call.
                string text = DateTime.Now.ToString();
                byte[] textBytes = Encoding.UTF8.GetBytes(text);
                await localStream.WriteAsync(textBytes.AsBuffer());
                await localStream.FlushAsync();
            }
            finally
            {
                localStream?.Dispose(); localStream = null;
            }
        }

        /// <summary>
        /// Matches the registered task name exactly, case-sensitively, and logs the true or false
        /// result.
        /// </summary>
        public static bool IsReplyTaskAvailable()
        {
            bool ret = false;

            var task = BackgroundTaskRegistration.AllTasks.Values.FirstOrDefault(i => i.Name.Equals(ReplyTaskName));
            ret = (task != null);

            LogManager.Instance.Write($"{ret}");

            return ret;
        }
    }
}
