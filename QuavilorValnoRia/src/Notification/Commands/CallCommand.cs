/*
 * Turns an incoming call message into a notification. Run first raises the static
 * IncomingCallStatusChanged event with the call state. It then builds the content from the caller
 * name, number type and number, and saves an optional base64 caller picture as a PNG in the local
 * folder. Finally it logs the fields and awaits the notification service. Send serializes a call
 * result and writes it over the shared session, and GetIconFileName derives the picture's file
 * name from the number.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Media.Imaging;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class CallCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        /// <summary>
        /// Static, so subscribers get state changes from every CallCommand instance; it is raised
        /// with the raw CallState string before any notification data is built.
        /// </summary>
        public static event EventHandler<string> IncomingCallStatusChanged;

        public CallCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            LogManager.Instance.WriteMessage(" [CallCommand][Run]");

            var data = Message.Body.Call;
            IncomingCallStatusChanged?.Invoke(this, data.CallState);
            NotificationData notiData = new NotificationData();
            notiData.NotiCategory = NotificationCategory.IncomingCall;
            notiData.Title = "Incoming call on your phone";
            notiData.Content = "";
            notiData.IconPath = "";

            // Content puts the name on its own line, then "type number" or just the number; e.g.
            // Name "Ann", NumberType "Mobile", Number "123" gives "Ann\nMobile 123", and with no
            // name and no type it is just "123".
            if (!string.IsNullOrEmpty(data.Name))
            {
                notiData.Content = data.Name + "\n";
                if (!string.IsNullOrEmpty(data.NumberType))
                {
                    notiData.Content += data.NumberType + " " + data.Number;
                }
                else
                {
                    notiData.Content += data.Number;
                }
            }
            else if (!string.IsNullOrEmpty(data.NumberType))
            {
                notiData.Content += data.NumberType + " " + data.Number;
            }
            else
            {
                notiData.Content += data.Number;
            }

            if (!string.IsNullOrEmpty(data.UserIconBase64))
            {
                // Convert.FromBase64String throws FormatException on malformed input, which ends
                // Run before the notification service is called.
                var adjustImageByte = Convert.FromBase64String(data.UserIconBase64);
                var iconFileName = GetIconFileName(data.Number);
                var imagePath = FlowFolders.LocalFolder + @"\" + iconFileName;
                ImageUtility.SaveImageFile(adjustImageByte, imagePath);
                // IconPath keeps only the file name, relative to FlowFolders.LocalFolder, not the
                // full path written above.
                notiData.IconPath = iconFileName;
            }

            notiData.Group = "Incoming call";
            notiData.Tag = "Incoming call";
            // Only the exact state "RINGING" keeps the notification; every other state marks it as
            // removed from the phone.
            notiData.IsRemovedFromPhone = data.CallState != "RINGING";
            if (NotificationLocalSettings.DoNotDisturbMode)
            {
                notiData.IsGhostToast = true;
            }

            LogManager.Instance.WriteMessage(" └ BODY(Call):");
            LogManager.Instance.WriteMessage(string.Format(" NotiCategory - {0}", notiData.NotiCategory));
            LogManager.Instance.WriteMessage(" Title - " + notiData.Title);
            LogManager.Instance.WriteMessage(" Content - " + notiData.Content);
            LogManager.Instance.WriteMessage(" Group - " + notiData.Group);
            LogManager.Instance.WriteMessage(" Tag - " + notiData.Tag);
            LogManager.Instance.WriteMessage(string.Format(" IsRemovedFromPhone - {0}", notiData.IsRemovedFromPhone));
            LogManager.Instance.WriteMessage(" IconPath - " + notiData.IconPath);
            LogManager.Instance.WriteMessage(string.Format(" IsGhostToast - {0}", notiData.IsGhostToast));
            Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");

            await AppServiceManager.RunNotificationService(notiData);

        }

        public async static Task Send(string result)
        {
            LogManager.Instance.Write();
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToCallJsonString(result));
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars lists with '_' and appends
        /// ".png"; e.g. "12/34" gives "12_34.png", and a null number gives ".png". The same number
        /// always maps to the same file name.
        /// </summary>
        private static string GetIconFileName(string number)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var chars = (number ?? string.Empty).ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalidChars, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars) + ".png";
        }
    }
}
