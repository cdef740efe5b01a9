/*
 * Turns a notification message, received as a ValueSet or a NotiTransferMsg, into Windows toast
 * operations. Construction stores the message and, when it carries an XML string, deserializes
 * that string into NotificationData. Run then branches on NotiType to show, skip or remove toasts.
 * Showing goes through BuildToastXml, which picks one of the private builders by the same NotiType
 * and returns the XML string produced by a ToastData. Removal either deletes the toast named by
 * the payload's Tag and Group, or scans the toast history for one whose launch arguments carry
 * matching Ticks.
 */
using Quavilor.Devices.Radios;
using Quavilor.Foundation.Collections;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Constants;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Toast;
using Quavilor.Toast;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;
using Windows.ApplicationModel.Resources;

namespace Quavilor.ValnoRia.Notification.Messages
{
    public class NotiTransferMsgEx
    {
        private int _bluetoothProtocolVersion;

        /// <summary>Original data</summary>
        public NotiTransferMsg Data { get; private set; }

        /// <summary>Notification Data from Phone in XML</summary>
        public NotificationData NotiData { get; private set; }

        /// <summary>
        /// Reads the fields through NotiTransferMsg's ValueSet constructor, then runs the same
        /// setup as the other constructor.
        /// </summary>
        public NotiTransferMsgEx(ValueSet value)
        {
            var notiTransferMsg = new NotiTransferMsg(value);

            SetData(notiTransferMsg);
        }

        public NotiTransferMsgEx(NotiTransferMsg baseData)
        {
            SetData(baseData);
        }

        /// <summary>
        /// Shared by both constructors. NotiData stays null when the XML string is null or empty. A
        /// malformed string makes Deserialize throw, and the exception leaves the constructor.
        /// </summary>
        private void SetData(NotiTransferMsg baseData)
        {
            this.Data = baseData;

            if (!string.IsNullOrEmpty(baseData.NotiDataXmlString))
            {
                NotiData = GetNotificationData(baseData.NotiDataXmlString);
            }

            _bluetoothProtocolVersion = 11;
        }

        /// <summary>
        /// Uses a new XmlSerializer for NotificationData on each call; the using block disposes the
        /// StringReader once reading is done.
        /// </summary>
        private NotificationData GetNotificationData(string xml)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(NotificationData));

            NotificationData result = null;
            using (TextReader textReader = new StringReader(xml))
            {
                result = (NotificationData)deserializer.Deserialize(textReader);
            }

            return result;
        }

        /// <summary>
        /// No exception leaves this method: any failure in the branches, including reading a null
        /// NotiData, is caught and logged with its message and stack trace. A NotiType that matches
        /// no branch does nothing.
        /// </summary>
        public async Task Run()
        {
            try
            {

                // NotiType is compared with the enum member's name, so the comparison is exact and
                // case-sensitive.
                if (Data.NotiType == InterProcessMsgType.IncomingCall.ToString() || Data.NotiType == InterProcessMsgType.Alarm.ToString())
                {
                    #region Phone removed notification;
                    LogManager.Instance.Write(string.Format("IsRemovedFromPhone: {0}", NotiData.IsRemovedFromPhone));
                    // When the phone reports a call or alarm as removed, the existing toast is
                    // cleared and no new one is shown. The lookup uses NotiData's Tag and Group,
                    // while showing uses Data's.
                    if (NotiData.IsRemovedFromPhone)
                    {
                        // Waits 500 ms before removing the toast. The return that follows skips
                        // the show step.
                        await Task.Delay(500);
                        ToastNotificationManager.History.Remove(NotiData.Tag, NotiData.Group);
                        return;
                    }
                    #endregion

                    #region Show Toast Notification
                    // Data's Group and Tag identify the toast. The fourth argument is null and the
                    // ghost flag comes from the payload.
                    ShowToastNotification.ShowToast(BuildToastXml(), Data.Group, Data.Tag, null, NotiData.IsGhostToast);
                    #endregion
                }
                else if (Data.NotiType == InterProcessMsgType.GeneralNoti.ToString())
                {
                    #region Show Toast Notification

                    ShowToastNotification.ShowToast(BuildToastXml(), Data.Group, Data.Tag, null, NotiData.IsGhostToast);
                    #endregion
                }
                else if (Data.NotiType == InterProcessMsgType.MobileHotspot.ToString())
                {
                    // A hotspot toast appears only when RadioController reports Wi-Fi as
                    // available; otherwise the message is dropped without logging. This branch
                    // never reads NotiData and always passes false as the ghost flag.
                    if (await RadioController.IsWiFiAvailable())
                    {
                        ShowToastNotification.ShowToast(BuildToastXml(), Data.Group, Data.Tag, null, false);
                    }
                }
                else if (Data.NotiType == InterProcessMsgType.NotificationRemoved.ToString())
                {
                    // Walks this app's toast history and removes at most one toast: the first
                    // whose launch attribute holds a Ticks pair equal to Data.Ticks.
                    foreach (ToastNotification toast in ToastNotificationManager.History.GetHistory())
                    {
                        string launchArgs = toast.Content.DocumentElement.GetAttribute("launch");
                        if (!string.IsNullOrEmpty(launchArgs))
                        {
                            // The launch text is read as semicolon-separated key=value pairs. For
                            // example, "PackageName=p;Ticks=42" splits into "PackageName=p" and
                            // "Ticks=42", then into ["PackageName","p"] and ["Ticks","42"], so
                            // args["Ticks"] is "42".
                            var splitFirst = launchArgs.Split(';');
                            var dataPair = splitFirst
                                .Select(part => part.Split('='));
                            // Only the first pair is checked for an '='. ToDictionary reads
                            // split[1] of every pair, so a later part without '=', or a repeated
                            // key, throws and ends Run through the catch block.
                            if (dataPair.Count() >= 1 && dataPair.FirstOrDefault().Length >= 2)
                            {
                                var args = dataPair.ToDictionary(split => split[0], split => split[1]);
                                if (args.ContainsKey("Ticks") && args["Ticks"].ToString() == Data.Ticks)
                                {
                                    // Removes by the matched toast's own Tag and Group, then stops
                                    // at the first match.
                                    ToastNotificationManager.History.Remove(toast.Tag, toast.Group);
                                    break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }

        /// <summary>Build Toast notification XML</summary>
        public string BuildToastXml()
        {
            var loader = ResourceLoader.GetForViewIndependentUse();

            string toastXmlString = string.Empty;
            // Chooses the builder by NotiType, and for hotspot messages also by IsWarning. Any
            // other type, such as NotificationRemoved, returns the empty string.
            if (Data.NotiType == InterProcessMsgType.MobileHotspot.ToString())
            {
                if (Data.IsWarning)
                {
                    toastXmlString = BuildHotspotWarningToastXml();
                }
                else
                {
                    toastXmlString = BuildHotspotToastXml(Data.PhoneName);
                }
            }
            else if (Data.NotiType == InterProcessMsgType.IncomingCall.ToString())
            {
                toastXmlString = BuildIncomingCallToastXml(NotiData);
            }
            else if (Data.NotiType == InterProcessMsgType.Alarm.ToString())
            {
                toastXmlString = BuildAlarmToastXml(NotiData);
            }
            else if (Data.NotiType == InterProcessMsgType.GeneralNoti.ToString())
            {
                toastXmlString = BuildGeneralToastXml(NotiData);
            }

            return toastXmlString;
        }


        /// <summary>
        /// Incoming-call toast with a localized title, the payload content as body, the
        /// IncomingCall scenario and looping audio.
        /// </summary>
        private string BuildIncomingCallToastXml(NotificationData noti)
        {
            var loader = ResourceLoader.GetForViewIndependentUse();

            // Launch args
            var toast = new ToastData
            {
                LaunchType = ActivationTypeOption.Foreground,
                LaunchArgs = string.Format("Category=IncomingCall"),
                Scenario = ScenarioOption.IncomingCall,
                TitleText = loader.GetString("VALNORIA_TOAST_TITLE_INCOMINGCALL"),
                BodyStrings = { noti.Content }
            };

       
            var toastImage = new ToastImage();
            toastImage.Placement = ToastImage.PlacementOption.AppLogoOverride;

            if (!string.IsNullOrEmpty(noti.IconPath))
            {
                toastImage.Source = "ms-appdata:///local/" + noti.IconPath;
            }
            else
            {
                toastImage.Source = "Assets/Notifications/Toast Notification_Icon_Incoming Call.png";
            }

            toast.Images.Add(toastImage);

            #region Sound
            toast.Audio = new ToastSound();
            toast.Audio.IsLoop = true;
            #endregion

            return toast.GetToastXmlString();
        }

        /// <summary>
        /// Alarm toast: title and body come straight from the payload, with the Alarm scenario,
        /// looping sound and a fixed packaged icon.
        /// </summary>
        private static string BuildAlarmToastXml(NotificationData noti)
        {
            var loader = ResourceLoader.GetForViewIndependentUse();

            // Launch args
            ToastData toast = new ToastData();
            toast.LaunchType = ActivationTypeOption.Foreground;
            toast.LaunchArgs = string.Format("Category=Alarm");
            toast.Scenario = ScenarioOption.Alarm;
            toast.TitleText = noti.Title;
            toast.BodyStrings.Add(noti.Content);

            #region Sound
            toast.Audio = new ToastSound();
            toast.Audio.IsLoop = true;
            #endregion

            ToastImage toastImage = new ToastImage();
            toastImage.Placement = ToastImage.PlacementOption.AppLogoOverride;
            toastImage.Source = "Assets/Notifications/Toast Notification_Icon_Alarm.png";
            toast.Images.Add(toastImage);
            ActivationTypeOption actionType = ActivationTypeOption.Foreground;
            // Buttons activate in the foreground when ToastReply.IsReplyTaskAvailable() returns
            // true, otherwise in the background. Both hotspot builders apply the same rule.
            if (!ToastReply.IsReplyTaskAvailable())
            {
                actionType = ActivationTypeOption.Background;
            }
            // Actions
            toast.Actions.Add(new ToastAction { Content = loader.GetString("VALNORIA_TOAST_BTN_DISMISS"), ActionType = actionType, ActionArgs = "Category=Alarm;ActionId=DISMISS" });
            // Dismiss is always added and Snooze only when the payload enables it, so an alarm
            // toast has one or two buttons, each told apart by ActionId in its arguments.
            if (noti.IsSnoozeEnabled)
                toast.Actions.Add(new ToastAction { Content = loader.GetString("VALNORIA_TOAST_BTN_SNOOZE"), ActionType = actionType, ActionArgs = "Category=Alarm;ActionId=SNOOZE" });

            return toast.GetToastXmlString();
        }

        /// <summary>Build Mobile Hotspot Toast Xml : Mobile hotpot connection request</summary>
        private static string BuildHotspotToastXml(string phoneName)
        {
            var loader = ResourceLoader.GetForViewIndependentUse();

            #region Launch args
            // Long-duration toast asking to use the phone's hotspot. The localized body is a
            // format string that receives phoneName as {0}.
            ToastData toast = new ToastData
            {
                Duration = DurationOption.Long,
                LaunchType = ActivationTypeOption.Foreground,
                LaunchArgs = "Category=MobileHotspot;Group=MobileHotspot;Tag=MobileHotspot",
                TitleText = loader.GetString("VALNORIA_TOAST_TITLE_USE_MOBILE_HOTSPOT"),
                BodyStrings = { string.Format(loader.GetString("VALNORIA_TOAST_BODY_USE_MOBILE_HOTSPOT"), phoneName) }
            };
            #endregion

            #region Images
            ToastImage imageSource = new ToastImage
            {
                Placement = ToastImage.PlacementOption.AppLogoOverride,
                Source = "Assets/Notifications/Toast Notification_Icon_Mobile Hotspot.png"
            };
            toast.Images.Add(imageSource);
            #endregion

            #region Actions
            ActivationTypeOption actionType = ActivationTypeOption.Foreground;
            if (!ToastReply.IsReplyTaskAvailable())
            {
                actionType = ActivationTypeOption.Background;
            }
            // Use and Reject differ only in their label and their ActionId, which travels in
            // ActionArgs.
            toast.Actions.Add(new ToastAction { Content = loader.GetString("VALNORIA_TOAST_BTN_USE"), ActionType = actionType, ActionArgs = "Category=MobileHotspot;ActionId=Use" });
            toast.Actions.Add(new ToastAction { Content = loader.GetString("VALNORIA_TOAST_BTN_REJECT"), ActionType = actionType, ActionArgs = "Category=MobileHotspot;ActionId=Reject" });
            #endregion

            return toast.GetToastXmlString();
        }

        /// <summary>Build Mobile Hotspot Toast Xml: For warning</summary>
        private static string BuildHotspotWarningToastXml()
        {
            var loader = ResourceLoader.GetForViewIndependentUse();

            #region Launch args
            // The warning variant uses fixed English title, body and button labels instead of
            // resources. It keeps the same launch arguments as the request toast.
            ToastData toast = new ToastData
            {
                Duration = DurationOption.Long,
                LaunchType = ActivationTypeOption.Foreground,
                LaunchArgs = "Category=MobileHotspot;Group=MobileHotspot;Tag=MobileHotspot",
                TitleText = "Alert",
                BodyStrings = { "Any device can connect to your AP without entering a password." }
            };
            #endregion

            #region Images
            ToastImage imageSource = new ToastImage
            {
                Placement = ToastImage.PlacementOption.AppLogoOverride,
                Source = "Assets/Notifications/Toast Notification_Icon_Mobile Hotspot.png"
            };
            toast.Images.Add(imageSource);
            #endregion

            #region Actions
            ActivationTypeOption actionType = ActivationTypeOption.Foreground;
            if (!ToastReply.IsReplyTaskAvailable())
            {
                actionType = ActivationTypeOption.Background;
            }
            // OK maps to ActionId ForceUse and CANCEL to Disable.
            toast.Actions.Add(new ToastAction { Content = "OK", ActionType = actionType, ActionArgs = "Category=MobileHotspot;ActionId=ForceUse" });
            toast.Actions.Add(new ToastAction { Content = "CANCEL", ActionType = actionType, ActionArgs = "Category=MobileHotspot;ActionId=Disable" });
            #endregion

            return toast.GetToastXmlString();
        }

        /// <summary>
        /// Builds the toast for a forwarded phone notification: body text, background launch with
        /// identifying arguments, an optional reply box, up to three images and optional silence.
        /// </summary>
        private string BuildGeneralToastXml(NotificationData noti)
        {
            var loader = ResourceLoader.GetForViewIndependentUse();

            ToastData toast = new ToastData();
            toast.Duration = DurationOption.Long;
            toast.TitleText = noti.Title;

            // For the two messaging packages, a failed message fetch swaps the body for a
            // localized warning. A null PackageName throws here.
            if (noti.PackageName.Contains("com.quavilor.android.messaging") || noti.PackageName.Contains("com.android.mms"))
            {
                if (!noti.IsSuccessGettingMessage)
                {
                    toast.BodyStrings.Add(loader.GetString("VALNORIA_WARNING_MSG_TURN_ON_AUTO_RETRIEVE_ON_YOUR_PHONE"));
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

            #region Launch args
            toast.LaunchType = ActivationTypeOption.Background;
            // With PackageName p, AppDisplayName d, Group g, Tag t, Ticks 42 and Key k this gives
            // "PackageName=p;DisplayName=d;Group=g;Tag=t;Ticks=42;Key=k". The Ticks pair is what
            // the NotificationRemoved branch of Run matches. A value that contains ';' or '='
            // changes how that branch splits the text.
            toast.LaunchArgs = string.Format("PackageName={0};DisplayName={1};Group={2};Tag={3};Ticks={4};Key={5}", noti.PackageName, noti.AppDisplayName, noti.Group, noti.Tag, noti.Ticks, noti.Key);
            #endregion

            var loader1 = ResourceLoader.GetForViewIndependentUse();

            #region Action (Reply, Dismiss)
            if (noti.IsReplyEnable)
            {
                // The text box gets the id "reply". The button's HintInputId refers to that id,
                // which ties the send button to this box.
                ToastInput input = new ToastInput();
                input.Id = "reply";
                input.Type = ToastInput.InputTypeOption.Text;
                toast.Input = input;
               

                ToastAction ToastAction = new ToastAction
                {
                    Content = " ",
                    ActionType = ToastReply.IsReplyTaskAvailable() ? ActivationTypeOption.Foreground : ActivationTypeOption.Background,
                    ActionArgs = toast.LaunchArgs,
                    ImageUri = "Assets/Notifications/Toast Notification_Icons_Text send.png",
                    HintInputId = input.Id
                };
                // The button's arguments are the launch arguments plus two pairs, for example
                // "...;Key=k;PhoneNumber=n;MsgId=m".
                ToastAction.ActionArgs = ToastAction.ActionArgs + ";PhoneNumber=" + noti.PhoneNumber + ";MsgId=" + noti.MsgId;
                toast.Actions.Add(ToastAction);
            }
            #endregion

            #region Image
            // Only one logo image is added, chosen in this order: ProfileImageWithIconPath, then
            // ProfileImagePath, then IconPath.
            if (!string.IsNullOrEmpty(noti.ProfileImageWithIconPath))
            {
                ToastImage imageSource = new ToastImage
                {
                    Placement = ToastImage.PlacementOption.AppLogoOverride,
                    Source = "ms-appdata:///local/" + noti.ProfileImageWithIconPath
                };
                toast.Images.Add(imageSource);
            }
            else if (!string.IsNullOrEmpty(noti.ProfileImagePath))
            {
                ToastImage imageSource = new ToastImage
                {
                    Placement = ToastImage.PlacementOption.AppLogoOverride,
                    Source = "ms-appdata:///local/" + noti.ProfileImagePath
                };
                toast.Images.Add(imageSource);
            }
            else if (!string.IsNullOrEmpty(noti.IconPath))
            {
                ToastImage imageSource = new ToastImage
                {
                    Placement = ToastImage.PlacementOption.AppLogoOverride,
                    Source = "ms-appdata:///local/" + noti.IconPath
                };

                toast.Images.Add(imageSource);
            }

            // The inline and hero images are added independently of the logo and of each other.
            if (!string.IsNullOrEmpty(noti.ImagePath))
            {
                ToastImage imageSource = new ToastImage
                {
                    Placement = ToastImage.PlacementOption.Inline,
                    Source = "ms-appdata:///local/" + noti.ImagePath
                };
                toast.Images.Add(imageSource);
            }

            if (!string.IsNullOrEmpty(noti.HeroImagePath))
            {
                ToastImage heroImageSource = new ToastImage();
                heroImageSource.Placement = ToastImage.PlacementOption.Hero;
                heroImageSource.Source = "ms-appdata:///local/" + noti.HeroImagePath;
                toast.Images.Add(heroImageSource);
            }
            #endregion

            #region Sound
            // Audio is set only for silent toasts. Otherwise it stays unset and the builder's
            // default applies.
            if (noti.IsSlientToast)
            {
                toast.Audio = new ToastSound();
                toast.Audio.IsLoop = false;
                toast.Audio.IsSilent = true;
            }
            #endregion

            return toast.GetToastXmlString();
        }
    }
}
