/*
 * Turns an alarm message from the connected device into a notification record and passes it to the
 * app notification service. It also sends alarm results back over the session. Run reads the alarm
 * body, fills a NotificationData with title, content, grouping, removal and snooze flags, logs
 * every field, then awaits AppServiceManager.RunNotificationService. Send is static and
 * independent of Run: it serializes the given result with FlowMessage.ToAlarmJsonString and writes
 * it through the shared FlowSessionManager instance.
 */
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// Handler for RecvAlarmCommand, created by FlowCommand.Run with the already deserialized
    /// message.
    /// </summary>
    public class AlarmCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public AlarmCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            LogManager.Instance.WriteMessage(" [AlarmCommand][Run]");

            var data = Message.Body.Alarm;
            NotificationData notiData = new NotificationData();
            notiData.NotiCategory = NotificationCategory.Alarm;
            // Title starts as an empty string, so an alarm without a name still gets a non-null
            // title.
            notiData.Title = "";
            if (!string.IsNullOrEmpty(data.Name))
            {
                notiData.Title = data.Name;
            }
            // Content is the time, with the date appended after one space when present; e.g. Time
            // "07:30" and Date "Mon" give "07:30 Mon".
            notiData.Content = data.Time;
            if (!string.IsNullOrEmpty(data.Date))
            {
                notiData.Content += " " + data.Date;
            }
            notiData.Group = "Alarm";
            notiData.Tag = "Alarm";
            // Any status other than exactly "Alert" (ordinal, case-sensitive comparison) marks the
            // notification as removed from the phone.
            notiData.IsRemovedFromPhone = data.Status != "Alert";
            notiData.IsSnoozeEnabled = data.IsSnoozeEnabed;
            // In do-not-disturb mode the notification is marked as a ghost toast; otherwise
            // IsGhostToast keeps the default from NotificationData.
            if (NotificationLocalSettings.DoNotDisturbMode)
            {
                notiData.IsGhostToast = true;
            }

            LogManager.Instance.WriteMessage(" └ BODY(Alarm):");
            LogManager.Instance.WriteMessage(string.Format(" NotiCategory - {0}", notiData.NotiCategory));
            LogManager.Instance.WriteMessage(" Title - " + notiData.Title);
            LogManager.Instance.WriteMessage(" Content - " + notiData.Content);
            LogManager.Instance.WriteMessage(" Group - " + notiData.Group);
            LogManager.Instance.WriteMessage(" Tag - " + notiData.Tag);
            LogManager.Instance.WriteMessage(string.Format(" IsRemovedFromPhone - {0}", notiData.IsRemovedFromPhone));
            LogManager.Instance.WriteMessage(string.Format(" IsSnoozeEnabled - {0}", notiData.IsSnoozeEnabled));
            LogManager.Instance.WriteMessage(string.Format(" IsGhostToast - {0}", notiData.IsGhostToast));
            Quavilor.Foundation.Diagnostics.LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");

            await AppServiceManager.RunNotificationService(notiData);
        }

        public async static Task Send(string result)
        {
            LogManager.Instance.Write();
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToAlarmJsonString(result));
        }
    }
}
