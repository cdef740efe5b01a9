/*
 * Turns a notification forwarded as a ValueSet or NotiTransferMsg into Windows toast actions.
 * Construction stores the message, deserializes its embedded NotificationData XML and reads the PC
 * version through NotificationVersion. Run branches on NotiType. It shows toasts for calls,
 * alarms, general notifications and hotspot offers. It removes a toast from the history when the
 * phone reports it removed, or when a removal message carries matching Ticks. BuildToastXml picks
 * one builder per type, and each builder fills a ToastData and serializes it into the XML string
 * handed to ShowToast. Action buttons fall back to foreground activation whenever the reply
 * background task isn't available.
 */
using Quavilor.Data.Xml;
using Quavilor.Devices.Radios;
using Quavilor.Foundation.Collections;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Toast;
using Quavilor.ValnoRia.Notification.Utility;
using Quavilor.ValnoRia.Version;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;

namespace Quavilor.ValnoRia.Notification.Messages
{
    using Toast = Quavilor.Toast;

    /// <summary>
    /// this class is used to handle transferred notification on PC
    /// and build xml string for CreateToastNotification
    /// </summary>
    public class NotiTransferMsgEx
    {
        #region Properties

        /// <summary>
        /// The message as received; Run and BuildToastXml read NotiType, Group, Tag, Ticks,
        /// IsWarning and PhoneName from it.
        /// </summary>
        public NotiTransferMsg Data { get; private set; }
        /// <summary>
        /// Filled by SetData from NotiDataXmlString, and left null when that string is null or
        /// empty because deserialization is skipped then.
        /// </summary>
        public NotificationData NotiData { get; private set; }

        #endregion

        #region Fields

        /// <summary>
        /// Set in SetData from NotificationVersion's PC version each time an instance is built.
        /// </summary>
        private int _bluetoothProtocolVersion;
        /// <summary>
        /// Wraps the ValueSet in a NotiTransferMsg first, so both constructors end in the same
        /// SetData path.
        /// </summary>
        public NotiTransferMsgEx(ValueSet value)
        {
            NotiTransferMsg data = new NotiTransferMsg(value);
            SetData(data);
        }

        public NotiTransferMsgEx(NotiTransferMsg baseData)
        {
            SetData(baseData);
        }

        /// <summary>
        /// Shared setup for both constructors: stores the message, then parses the embedded
        /// notification XML, then records the PC version.
        /// </summary>
        private void SetData(NotiTransferMsg baseData)
        {
            Data = baseData;
            //get NotificationData from xml string
            if (!string.IsNullOrEmpty(baseData.NotiDataXmlString))
            {
                NotiData = GetNotificationData(baseData.NotiDataXmlString);
            }
            _bluetoothProtocolVersion = NotificationVersion.Create().GetPCVersion();
        }
        #endregion

        #region Private Method

        /// <summary>
        /// Exceptions from reading or deserializing aren't caught here, so malformed XML makes the
        /// constructor throw. With DtdProcessing.Prohibit, a document that contains a DTD fails
        /// instead of being processed.
        /// </summary>
        private NotificationData GetNotificationData(string xml)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(NotificationData));
            NotificationData data = null;
            using (TextReader reader = new StringReader(xml))
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(reader, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit }))
            {
                data = (NotificationData)serializer.Deserialize(xmlReader);
            }
            return data;
        }

        #endregion


        #region Public Method

        /// <summary>
        /// show toast when notification come
        /// </summary>
        public async Task Run()
        {
            // Any exception in the branches below is logged with its message and stack trace and
            // not rethrown, so the caller's await completes normally.
            try
            {
                // NotiType is compared against enum names as strings; a type that matches no
                // branch does nothing.
                if (Data.NotiType == InterProcessMsgType.IncomingCall.ToString() ||
                    Data.NotiType == InterProcessMsgType.Alarm.ToString())
                {
                    LogManager.Instance.Write($"IsRemovedFromPhone: {NotiData.IsRemovedFromPhone}");
                    //if it's removed from phone
                    //remove from history and return
                    if (NotiData.IsRemovedFromPhone)
                    {
                        // For a call or alarm removed on the phone, waits half a second, removes
                        // the toast with NotiData's Tag and Group, and returns without showing
                        // anything.
                        await Task.Delay(500);
                        ToastNotificationManager.History.Remove(NotiData.Tag, NotiData.Group);
                        return;
                    }
                    //show toast
                    ShowToastNotification.ShowToast(BuildToastXml(), Data.Group, Data.Tag, null, NotiData.IsGhostToast);
                }
                else if (Data.NotiType == InterProcessMsgType.GeneralNoti.ToString())
                {
                    // General notifications are shown unconditionally, passing NotiData's ghost
                    // flag just like calls and alarms.
                    ShowToastNotification.ShowToast(BuildToastXml(), Data.Group, Data.Tag, null, NotiData.IsGhostToast);
                }
                else if (Data.NotiType == InterProcessMsgType.MobileHotspot.ToString())
                {
                    // A hotspot toast is shown only when the Wi-Fi radio is available; otherwise
                    // the message is dropped. No ghost flag is passed here.
                    if (await RadioController.IsWiFiAvailable())
                    {
                        ShowToastNotification.ShowToast(BuildToastXml(), Data.Group, Data.Tag, null);
                    }
                }
                else if (Data.NotiType == InterProcessMsgType.NotificationRemoved.ToString())
                {
                    // Scans the toast history and reads each toast's launch attribute, which
                    // BuildGeneralToastXml fills with "...;Ticks=N;...". Toasts without a launch
                    // attribute or without a Ticks key are skipped.
                    foreach (ToastNotification item in ToastNotificationManager.History.GetHistory())
                    {
                        var argument = item.Content.DocumentElement.GetAttribute("launch");

                        if (!string.IsNullOrEmpty(argument))
                        {
                            var args = InterProcessMessageParser.ArgumentToDictionary(argument);

                            if (args.ContainsKey("Ticks"))
                            {
                                // Matching is by string; for example, launch Ticks "638000" and
                                // Data.Ticks "638000" remove that toast. The break means only the
                                // first match is removed.
                                if (args["Ticks"].ToString() == Data.Ticks)
                                {
                                    ToastNotificationManager.History.Remove(item.Tag, item.Group);
                                    break;
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
                LogManager.Instance.Write(e.StackTrace);
            }
        }

        /// <summary>
        /// build xml string for CreateToastNotification(XmlDocument xml)
        /// </summary>
        /// <returns>use the return string to create toast</returns>
        public string BuildToastXml()
        {
            ResourceLoader resourceLo = ResourceLoader.GetForViewIndependentUse();
            string xmlString = string.Empty;
            // Hotspot toasts are built from Data (IsWarning, PhoneName), while call, alarm and
            // general toasts are built from NotiData. Any other type returns an empty string.
            if (Data.NotiType == InterProcessMsgType.MobileHotspot.ToString())
            {
                if (Data.IsWarning)
                {
                    xmlString = BuildHotspotWarningToastXml();
                }
                else
                {
                    xmlString = BuildHotspotToastXml(Data.PhoneName);
                }
            }
            else if (Data.NotiType == InterProcessMsgType.IncomingCall.ToString())
            {
                //use the property to build toast
                xmlString = BuildIncomingCallToastXml(NotiData);
            }
            else if (Data.NotiType == InterProcessMsgType.Alarm.ToString())
            {
                xmlString = BuildAlarmToastXml(NotiData);
            }
            else if (Data.NotiType == InterProcessMsgType.GeneralNoti.ToString())
            {
                xmlString = BuildGeneralToastXml(NotiData);
            }
            return xmlString;
        }

        /// <summary>
        /// Incoming call notification
        /// </summary>
        /// <returns>xml string</returns>
        private string BuildIncomingCallToastXml(NotificationData noti)
        {
            // The toast uses the IncomingCall scenario with background launch args
            // "Category=IncomingCall", a localized title, NotiData.Content as body, and looping
            // audio.
            ResourceLoader resMgr = ResourceLoader.GetForViewIndependentUse();
            
            Toast.ToastData toast = new Toast.ToastData();
            toast.LaunchType = Toast.ActivationTypeOption.Background;
            toast.LaunchArgs = "Category=IncomingCall";
            toast.Scenario = Toast.ScenarioOption.IncomingCall;
            toast.TitleText = resMgr.GetString("VALNORIA_TOAST_TITLE_INCOMINGCALL_2");
            toast.BodyStrings.Add(noti.Content);
            //add icon
            var icon = new Toast.ToastImage();
            icon.Placement = Toast.ToastImage.PlacementOption.AppLogoOverride;
            if (!string.IsNullOrEmpty(noti.IconPath))
            {
                icon.Source = "ms-appdata:///local/" + noti.IconPath;
            }
            else
            {
                icon.Source = "Assets/Notifications/Toast Notification_Icon_Incoming Call.png";
            }
            toast.Images.Add(icon);
            toast.Audio = new Toast.ToastSound();
            toast.Audio.IsLoop = true;
            return toast.GetToastXmlString();
        }

        /// <summary>
        /// Builds the Alarm scenario toast with the phone's title and content, looping audio, a
        /// fixed alarm icon and one or two buttons.
        /// </summary>
        private static string BuildAlarmToastXml(NotificationData noti)
        {
            ResourceLoader resMgr = ResourceLoader.GetForViewIndependentUse();
            var toastData = new Toast.ToastData();
            toastData.LaunchType = Toast.ActivationTypeOption.Background;
            toastData.LaunchArgs = "Category=Alarm";
            toastData.Scenario = Toast.ScenarioOption.Alarm;
            toastData.TitleText = noti.Title;
            toastData.BodyStrings.Add(noti.Content);
            toastData.Audio = new Toast.ToastSound();
            toastData.Audio.IsLoop = true;
            var icon = new Toast.ToastImage();
            icon.Placement = Toast.ToastImage.PlacementOption.AppLogoOverride;
            icon.Source = "Assets/Notifications/Toast Notification_Icon_Alarm.png";
            toastData.Images.Add(icon);

            // Despite its name, this variable starts as Background. It becomes Foreground only
            // when ToastReply reports no reply background task, so button presses then go through
            // the app itself.
            var foreground = Toast.ActivationTypeOption.Background;
            if (!ToastReply.IsReplyTaskAvailable())
            {
                foreground = Toast.ActivationTypeOption.Foreground;
            }
            // Dismiss is always added and Snooze only when IsSnoozeEnabled, giving one or two
            // buttons. Each button's args use the same semicolon-separated key=value form as
            // launch args.
            toastData.Actions.Add(new Toast.ToastAction() { Content = resMgr.GetString("VALNORIA_TOAST_BTN_DISMISS"), ActionType = foreground, ActionArgs = "Category=Alarm;ActionId=DISMISS" });
            if (noti.IsSnoozeEnabled)
            {
                toastData.Actions.Add(new Toast.ToastAction() { Content = resMgr.GetString("VALNORIA_TOAST_BTN_SNOOZE"), ActionType = foreground, ActionArgs = "Category=Alarm;ActionId=SNOOZE" });
            }

            return toastData.GetToastXmlString();
        }

        /// <summary>
        /// Builds a long-duration offer with the localized body template formatted with phoneName.
        /// Its launch args name MobileHotspot as Category, Group and Tag.
        /// </summary>
        private static string BuildHotspotToastXml(string phoneName)
        {
            ResourceLoader resMgr = ResourceLoader.GetForViewIndependentUse();

            Toast.ToastData toast = new Toast.ToastData();
            toast.Duration = Toast.DurationOption.Long;
            toast.LaunchType = Toast.ActivationTypeOption.Background;

            toast.LaunchArgs = "Category=MobileHotspot;Group=MobileHotspot;Tag=MobileHotspot";
            toast.TitleText = resMgr.GetString("VALNORIA_TOAST_TITLE_USE_MOBILE_HOTSPOT");
            var deviceName = phoneName;
            toast.BodyStrings.Add(string.Format(resMgr.GetString("VALNORIA_TOAST_BODY_USE_MOBILE_HOTSPOT"), deviceName));

            var icon = new Toast.ToastImage();
            icon.Placement = Toast.ToastImage.PlacementOption.AppLogoOverride;
            icon.Source = "Assets/Notifications/Toast Notification_Icon_Mobile Hotspot.png";
            toast.Images.Add(icon);

            //check if smartreply is available
            //so if it's not available, then convert action type to foreground
            var foreground = Toast.ActivationTypeOption.Background;
            if (!ToastReply.IsReplyTaskAvailable())
            {
                foreground = Toast.ActivationTypeOption.Foreground;
            }

            // Use and Reject share the activation type chosen above and differ only in ActionId.
            var usenow = new Toast.ToastAction();
            usenow.Content = resMgr.GetString("VALNORIA_TOAST_BTN_USE");
            usenow.ActionType = foreground;
            usenow.ActionArgs = "Category=MobileHotspot;ActionId=Use";

            var reject = new Toast.ToastAction();
            reject.Content = resMgr.GetString("VALNORIA_TOAST_BTN_REJECT");
            reject.ActionType = foreground;
            reject.ActionArgs = "Category=MobileHotspot;ActionId=Reject";

            //add button
            toast.Actions.Add(usenow);
            toast.Actions.Add(reject);

            return toast.GetToastXmlString();
        }

        /// <summary>
        /// Builds the same layout as the hotspot offer, but with fixed English text and OK/CANCEL
        /// buttons whose ActionIds are ForceUse and Disable.
        /// </summary>
        private static string BuildHotspotWarningToastXml()
        {
            ResourceLoader resMgr = ResourceLoader.GetForViewIndependentUse();

            Toast.ToastData toast = new Toast.ToastData();
            toast.Duration = Toast.DurationOption.Long;
            toast.LaunchType = Toast.ActivationTypeOption.Background;

            toast.LaunchArgs = "Category=MobileHotspot;Group=MobileHotspot;Tag=MobileHotspot";
            toast.TitleText = "Alert";
            toast.BodyStrings.Add("Any device can connect to your AP without entering a password.");

            var icon = new Toast.ToastImage();
            icon.Placement = Toast.ToastImage.PlacementOption.AppLogoOverride;
            icon.Source = "Assets/Notifications/Toast Notification_Icon_Mobile Hotspot.png";
            toast.Images.Add(icon);

            //check if smartreply is available
            //so if it's not available, then convert action type to foreground
            var foreground = Toast.ActivationTypeOption.Background;
            if (!ToastReply.IsReplyTaskAvailable())
            {
                foreground = Toast.ActivationTypeOption.Foreground;
            }

            var forceUse = new Toast.ToastAction();
            forceUse.Content = "OK";
            forceUse.ActionType = foreground;
            forceUse.ActionArgs = "Category=MobileHotspot;ActionId=ForceUse";

            var cancel = new Toast.ToastAction();
            cancel.Content = "CANCEL";
            cancel.ActionType = foreground;
            cancel.ActionArgs = "Category=MobileHotspot;ActionId=Disable";

            //add button
            toast.Actions.Add(forceUse);
            toast.Actions.Add(cancel);

            return toast.GetToastXmlString();
        }

        /// <summary>
        /// Builds the toast for any other phone app: a long-duration toast whose body, launch args,
        /// reply box, images and audio all come from NotificationData.
        /// </summary>
        private string BuildGeneralToastXml(NotificationData noti)
        {
            ResourceLoader resMgr = ResourceLoader.GetForViewIndependentUse();

            Toast.ToastData toast = new Toast.ToastData();
            toast.Duration = Toast.DurationOption.Long;
            toast.TitleText = noti.Title;
            // Package names are matched by substring. For these messaging packages, a failed
            // message fetch shows a localized warning in place of Content.
            if (noti.PackageName.Contains("com.quavilor.android.messaging") ||
                noti.PackageName.Contains("com.android.mms"))
            {
                if (!noti.IsSuccessGettingMessage)
                {
                    toast.BodyStrings.Add(resMgr.GetString("VALNORIA_WARNING_MSG_TURN_ON_AUTO_RETRIEVE_ON_YOUR_PHONE_2"));
                }
                else
                {
                    toast.BodyStrings.Add(noti.Content);
                }
            }
            else
            {
                toast.BodyStrings.Add(noti.Content);
            }
            
            toast.LaunchType = Toast.ActivationTypeOption.Foreground;
            // Seven key=value pairs are joined by ';', for example
            // "PackageName=p;DisplayName=d;Group=g;Tag=t;Ticks=5;Key=k;FlowKey=f". The Ticks value
            // here is what Run's removal branch matches.
            toast.LaunchArgs = string.Format("PackageName={0};DisplayName={1};Group={2};Tag={3};Ticks={4};Key={5};FlowKey={6}",
                noti.PackageName, noti.AppDisplayName, noti.Group, noti.Tag, noti.Ticks, noti.Key, noti.FlowKey);

            resMgr = ResourceLoader.GetForViewIndependentUse();
            // The reply box has Id "reply", and the send button points at it through HintInputId.
            // The button's args are the launch args plus PhoneNumber and MsgId, so the handler
            // gets both the source and the reply target.
            if (noti.IsReplyEnable)
            {
                //add smart reply
                Toast.ToastInput toast_input = new Toast.ToastInput();
                toast_input.Id = "reply";
                toast_input.Type = Toast.ToastInput.InputTypeOption.Text;
                toast.Input = toast_input;

                //add action
                var action = new Toast.ToastAction()
                {
                    Content = " ",                     //won't be shown event you enter something.
                    ActionType = ToastReply.IsReplyTaskAvailable() ? Toast.ActivationTypeOption.Background : Toast.ActivationTypeOption.Foreground,
                    ActionArgs = toast.LaunchArgs,
                    ImageUri = "Assets/Notifications/Toast Notification_Icons_Text send.png",
                    HintInputId = toast_input.Id
                };
                //add more arguments
                action.ActionArgs += ";PhoneNumber=" + noti.PhoneNumber + ";MsgId=" + noti.MsgId;
                toast.Actions.Add(action);
            }

            //add image
            if (!string.IsNullOrEmpty(noti.ProfileImageWithIconPath))
            {
                var image = new Toast.ToastImage()
                {
                    Placement = Toast.ToastImage.PlacementOption.AppLogoOverride,
                    Source = @"ms-appdata:///local/" + noti.ProfileImageWithIconPath,
                };
                toast.Images.Add(image);
            }
            else if (!string.IsNullOrEmpty(noti.ProfileImagePath))
            {
                var image = new Toast.ToastImage()
                {
                    Placement = Toast.ToastImage.PlacementOption.AppLogoOverride,
                    Source = @"ms-appdata:///local/" + noti.ProfileImagePath,
                };
                toast.Images.Add(image);
            }
            else if (!string.IsNullOrEmpty(noti.IconPath))
            {
                var image = new Toast.ToastImage()
                {
                    Placement = Toast.ToastImage.PlacementOption.AppLogoOverride,
                    Source = @"ms-appdata:///local/" + noti.IconPath,
                };
                toast.Images.Add(image);
            }

            // Inline and hero images are added independently of the logo and of each other, so a
            // toast can carry up to three images.
            if (!string.IsNullOrEmpty(noti.ImagePath))
            {
                var image = new Toast.ToastImage()
                {
                    Placement = Toast.ToastImage.PlacementOption.Inline,
                    Source = @"ms-appdata:///local/" + noti.ImagePath,
                };
                toast.Images.Add(image);
            }
            if (!string.IsNullOrEmpty(noti.HeroImagePath))
            {
                var image = new Toast.ToastImage();
                image.Placement = Toast.ToastImage.PlacementOption.Hero;
                image.Source = @"ms-appdata:///local/" + noti.HeroImagePath;
                toast.Images.Add(image);
            }
            // A silent toast gets non-looping muted audio; otherwise Audio is left unset.
            if (noti.IsSlientToast)
            {
                toast.Audio = new Toast.ToastSound();
                toast.Audio.IsLoop = false;
                toast.Audio.IsSilent = true;
            }
            return toast.GetToastXmlString();
        }

        #endregion

    }

}
