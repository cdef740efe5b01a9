/*
 * Turns an incoming alarm message into a notification record and passes it to the notification
 * service, and sends alarm results back to the phone. Run reads Message.Body.Alarm and sets the
 * title from the name and the content from the time plus an optional date. It marks the record
 * removed from the phone unless the status is "Alert", copies the snooze flag, and makes it a
 * ghost toast while NotificationLocalSettings.DoNotDisturbMode is on. It logs every field before
 * awaiting the service. Send is static and does not use Message.
 */
using System;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class AlarmCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        /// <summary>
        /// Run reads Message.Body.Alarm with no null checks, so the message passed here must carry
        /// an alarm body or Run throws.
        /// </summary>
        public AlarmCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            LogManager.Instance.WriteMessage(" [AlarmCommand][Run]");
            AlarmDataContract alarmData = Message.Body.Alarm;

            NotificationData notiData = new NotificationData();
            notiData.NotiCategory = NotificationCategory.Alarm;
            // Title starts as an empty string so it is never null, even when Name is null or
            // empty.
            notiData.Title = "";
            if (!string.IsNullOrEmpty(alarmData.Name))
            {
                notiData.Title = alarmData.Name;
            }
            // Content is the time followed by a space and the date when a date is present, e.g.
            // Time "07:30" and Date "Mon" give "07:30 Mon"; with an empty date it is just "07:30".
            notiData.Content = alarmData.Time;
            if (!string.IsNullOrEmpty(alarmData.Date))
            {
                notiData.Content += ' ' + alarmData.Date;
            }

            notiData.Group = "Alarm";
            notiData.Tag = "Alarm";

            // Only a status of exactly "Alert" (case-sensitive) keeps the notification on the
            // phone; any other value, including null, sets this to true.
            notiData.IsRemovedFromPhone = (alarmData.Status != "Alert");
            notiData.IsSnoozeEnabled = alarmData.IsSnoozeEnabed;
            // IsGhostToast is only ever set to true here; when do-not-disturb is off it keeps
            // whatever default NotificationData gives it.
            if (NotificationLocalSettings.DoNotDisturbMode)
            {
                notiData.IsGhostToast = true;
            }

            LogManager.Instance.WriteMessage(" └ BODY(Alarm):");
            LogManager.Instance.WriteMessage(" NotiCategory - " + notiData.NotiCategory);
            LogManager.Instance.WriteMessage(" Title - " + notiData.Title);
            LogManager.Instance.WriteMessage(" Content - " + notiData.Content);
            LogManager.Instance.WriteMessage(" Group - " + notiData.Group);
            LogManager.Instance.WriteMessage(" Tag - " + notiData.Tag);
            LogManager.Instance.WriteMessage(" IsRemovedFromPhone - " + notiData.IsRemovedFromPhone);
            LogManager.Instance.WriteMessage(" IsSnoozeEnabled - " + notiData.IsSnoozeEnabled);
            LogManager.Instance.WriteMessage(" IsGhostToast - " + notiData.IsGhostToast);
            LogManager.Instance.WriteMessage("--------------------------------------------------------------------------------------------------------------------------------------------");
            await AppServiceManager.RunNotificationService(notiData);
        }

        /// <summary>
        /// Serializes the result string with ToAlarmJsonString and sends it to phone-type devices;
        /// it does not touch any instance state.
        /// </summary>
        public static async Task Send(string result)
        {
            LogManager.Instance.Write("");
            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToAlarmJsonString(result), "", DeviceType.Phone);
        }
    }
}
