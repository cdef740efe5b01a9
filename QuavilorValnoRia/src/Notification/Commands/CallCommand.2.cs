/*
 * Turns an incoming-call message from the phone into a local notification, and sends call results
 * back the other way. Run first raises IncomingCallStatusChanged with the raw call state. It then
 * builds a NotificationData whose text comes from the caller's name, number type and number, saves
 * any caller icon as a PNG in the local folder, and hands the result to
 * AppServiceManager.RunNotificationService. Send wraps a result string with
 * FlowMessage.ToCallJsonString and writes it to the current session.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.Data.Json;
using Quavilor.Media.Imaging;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class CallCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }
        /// <summary>
        /// Static, so one subscriber list is shared by every CallCommand; handlers receive the
        /// unparsed CallState string.
        /// </summary>
        public static event EventHandler<string> IncomingCallStatusChanged;

        public CallCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            LogManager.Instance.WriteMessage(" [CallCommand][Run]");

            var incomingCallDataContract = Message.Body.Call;

            // Raised before any notification work, so listeners still hear the state if a later
            // step throws, for example on bad base64.
            IncomingCallStatusChanged?.Invoke(this, incomingCallDataContract.CallState);

            NotificationData notificationData = new NotificationData();
            notificationData.NotiCategory = NotificationCategory.IncomingCall;
            notificationData.Title = "Incoming call on your phone";
            // Content and IconPath start as empty strings rather than null, so the += below
            // appends cleanly and the log shows blanks.
            notificationData.Content = "";
            notificationData.IconPath = "";

            // Example: Name "Reception", NumberType "Mobile", Number "123" gives
            // "Reception\nMobile 123"; with no name it is "Mobile 123"; with no name and no type
            // it is just "123".
            if (!string.IsNullOrEmpty(incomingCallDataContract.Name))
            {
                notificationData.Content = incomingCallDataContract.Name + "\n";

                if (!string.IsNullOrEmpty(incomingCallDataContract.NumberType))
                    notificationData.Content += incomingCallDataContract.NumberType + " " + incomingCallDataContract.Number;
                else
                    notificationData.Content += incomingCallDataContract.Number;
            }
            else
            {
                if (!string.IsNullOrEmpty(incomingCallDataContract.NumberType))
                    notificationData.Content += incomingCallDataContract.NumberType + " " + incomingCallDataContract.Number;
                else
                    notificationData.Content += incomingCallDataContract.Number;
            }

            if (!string.IsNullOrEmpty(incomingCallDataContract.UserIconBase64))
            {
                // Convert.FromBase64String throws FormatException on malformed text, which ends
                // Run before the notification is shown.
                byte[] imageBuffer = Convert.FromBase64String(incomingCallDataContract.UserIconBase64);
                // The icon is named after the sanitised number, so a later call from the same
                // number overwrites the earlier file; an empty number gives ".png".
                string fileName = ToFileNamePart(incomingCallDataContract.Number) + ".png";
                string imagefile = FlowFolders.LocalFolder + "\\" + fileName;
                ImageUtility.SaveImageFile(imageBuffer, imagefile);

                // Only the bare file name is stored, relative to FlowFolders.LocalFolder, not the
                // full path written above.
                notificationData.IconPath = fileName;
            }

            notificationData.Group = "Incoming call";
            notificationData.Tag = "Incoming call";
            // The comparison is exact and case-sensitive: any state other than "RINGING" marks the
            // notification as removed from the phone.
            notificationData.IsRemovedFromPhone = (incomingCallDataContract.CallState != "RINGING");
            if (NotificationLocalSettings.DoNotDisturbMode)
            {
                // Only set in do-not-disturb mode; otherwise IsGhostToast keeps its
                // NotificationData default.
                notificationData.IsGhostToast = true;
            }
            LogManager.Instance.WriteMessage(" └ BODY(Call):");
            LogManager.Instance.WriteMessage($" NotiCategory - {notificationData.NotiCategory}");
            LogManager.Instance.WriteMessage($" Title - {notificationData.Title}");
            LogManager.Instance.WriteMessage($" Content - {notificationData.Content}");
            LogManager.Instance.WriteMessage($" Group - {notificationData.Group}");
            LogManager.Instance.WriteMessage($" Tag - {notificationData.Tag}");
            LogManager.Instance.WriteMessage($" IsRemovedFromPhone - {notificationData.IsRemovedFromPhone}");
            LogManager.Instance.WriteMessage($" IconPath - {notificationData.IconPath}");
            LogManager.Instance.WriteMessage($" IsGhostToast - {notificationData.IsGhostToast}");
            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");

            await AppServiceManager.RunNotificationService(notificationData);
        }

        /// <summary>
        /// Replaces each character found in Path.GetInvalidFileNameChars with an underscore, so
        /// "+1/23" becomes "+1_23"; null or empty input returns an empty string.
        /// </summary>
        private static string ToFileNamePart(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            char[] invalidChars = Path.GetInvalidFileNameChars();
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalidChars, chars[i]) >= 0)
                    chars[i] = '_';
            }
            return new string(chars);
        }

        public static async Task Send(string result)
        {
            LogManager.Instance.Write("");
            string jsonString = FlowMessage.ToCallJsonString(result);
            await FlowSessionManager.Instance.SendJsonString(jsonString);
        }
    }
}
