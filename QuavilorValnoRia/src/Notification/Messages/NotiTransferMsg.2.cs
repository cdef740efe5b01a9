/*
 * Carries one notification across a process boundary as a flat set of strings and flags. It can be
 * built for a mobile hotspot event from a phone name, from a ValueSet received from the other
 * side, or from a NotificationData. In the last case the category is mapped to a message type and
 * the full content is serialized to XML. ToValueSet writes the same fields, named by the same
 * property lambdas, that the ValueSet constructor reads back.
 */
using Quavilor.Foundation.Collections;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using System;
using System.IO;
using Windows.Foundation.Collections;

namespace Quavilor.ValnoRia.Notification.Messages
{
    public class NotiTransferMsg
    {
        public String NotiType = "";
        public String NotiDataXmlString = "";
        public Boolean IsWarning;
        public Boolean IsGhostToast;
        public Boolean IsSilentToast;
        public String Group = "";
        public String Tag = "";
        public String PhoneName = "";
        /// <summary>
        /// Ticks is kept as a string, and the NotificationData constructor converts the numeric
        /// value with ToString.
        /// </summary>
        public String Ticks = "";

        /// <summary>
        /// Starts as true, and only the constructors change it.
        /// </summary>
        public Boolean IsSuccessGettingMessage = true;

        /// <summary>
        /// Type, group and tag are all set to the MobileHotspot name, so these messages share one
        /// group and tag. NotiDataXmlString and Ticks stay empty.
        /// </summary>
        public NotiTransferMsg(String phoneName, Boolean isWarning = false, Boolean isGhostToast = false, Boolean isSilentToast = false, Boolean isSuccessGettingMessage = true)
        {
            NotiType = InterProcessMsgType.MobileHotspot.ToString();
            Group = InterProcessMsgType.MobileHotspot.ToString();
            Tag = InterProcessMsgType.MobileHotspot.ToString();
            PhoneName = phoneName;
            IsWarning = isWarning;
            IsGhostToast = isGhostToast;
            IsSilentToast = isSilentToast;
            IsSuccessGettingMessage = isSuccessGettingMessage;
        }

        /// <summary>
        /// Reads the string fields with as, which gives null instead of throwing on a non-string
        /// value, then unboxes the four flags. If any step throws, the exception is logged. Fields
        /// assigned before that step keep their read values, and the rest keep their initializers.
        /// </summary>
        public NotiTransferMsg(ValueSet valueSet)
        {
            LogManager.Instance.Write("(ValueSet valueSet)");
            try
            {
                NotiType = ValueSetConverter.GetData(valueSet, () => NotiType) as String;
                NotiDataXmlString = ValueSetConverter.GetData(valueSet, () => NotiDataXmlString) as String;
                Group = ValueSetConverter.GetData(valueSet, () => Group) as String;
                Tag = ValueSetConverter.GetData(valueSet, () => Tag) as String;
                PhoneName = ValueSetConverter.GetData(valueSet, () => PhoneName) as String;
                Ticks = ValueSetConverter.GetData(valueSet, () => Ticks) as String;
                IsWarning = (Boolean)ValueSetConverter.GetData(valueSet, () => IsWarning);
                IsGhostToast = (Boolean)ValueSetConverter.GetData(valueSet, () => IsGhostToast);
                IsSilentToast = (Boolean)ValueSetConverter.GetData(valueSet, () => IsSilentToast);
                IsSuccessGettingMessage = (Boolean)ValueSetConverter.GetData(valueSet, () => IsSuccessGettingMessage);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("(ValueSet inputs): " + e.ToString());
            }
        }

        public NotiTransferMsg(NotificationData data)
        {
            LogManager.Instance.Write("(NotificationData data)");
            // A null input leaves every field at its initializer instead of throwing.
            if (data == null)
            {
                LogManager.Instance.Write("NotificationData is null");
                return;
            }

            // PhoneName and IsWarning are not copied from NotificationData and keep their
            // defaults.
            Group = data.Group;
            Tag = data.Tag;
            Ticks = data.Ticks.ToString();
            IsGhostToast = data.IsGhostToast;
            IsSilentToast = data.IsSlientToast;
            IsSuccessGettingMessage = data.IsSuccessGettingMessage;
            // Four categories share the GeneralNoti type, and any category not listed leaves
            // NotiType as the empty string.
            switch (data.NotiCategory)
            {
                case NotificationCategory.System:
                case NotificationCategory.Message:
                case NotificationCategory.General:
                case NotificationCategory.MissedCall:
                    NotiType = InterProcessMsgType.GeneralNoti.ToString();
                    break;
                case NotificationCategory.Alarm:
                    NotiType = InterProcessMsgType.Alarm.ToString();
                    break;
                case NotificationCategory.IncomingCall:
                    NotiType = InterProcessMsgType.IncomingCall.ToString();
                    break;
                case NotificationCategory.Removed:
                    NotiType = InterProcessMsgType.NotificationRemoved.ToString();
                    break;
            }

            using (MemoryStream xmlStream = new MemoryStream())
            {
                try
                {
                    var _serializer = Quavilor.Data.Xml.XmlDataSerializer.Create(typeof(NotificationData));
                    _serializer.Serialize(xmlStream, data);
                    // Rewinds to the start so the reader sees the XML just written. Without this,
                    // ReadToEnd would return an empty string.
                    xmlStream.Position = 0;
                    StreamReader reader = new StreamReader(xmlStream);
                    NotiDataXmlString = reader.ReadToEnd();
                    reader.Dispose();
                }
                catch (Exception e)
                {
                    // Only the message is logged. NotiDataXmlString stays empty, while the fields
                    // set above keep their values.
                    LogManager.Instance.Write(e.Message);
                }
            }
        }

        /// <summary>
        /// Adds each of the ten fields, including PhoneName and IsWarning, which the
        /// NotificationData constructor leaves at their defaults.
        /// </summary>
        public ValueSet ToValueSet()
        {
            var valueSet = new ValueSet();
            ValueSetConverter.AddData(ref valueSet, () => NotiType, NotiType);
            ValueSetConverter.AddData(ref valueSet, () => Group, Group);
            ValueSetConverter.AddData(ref valueSet, () => Tag, Tag);
            ValueSetConverter.AddData(ref valueSet, () => PhoneName, PhoneName);
            ValueSetConverter.AddData(ref valueSet, () => IsWarning, IsWarning);
            ValueSetConverter.AddData(ref valueSet, () => Ticks, Ticks);
            ValueSetConverter.AddData(ref valueSet, () => NotiDataXmlString, NotiDataXmlString);
            ValueSetConverter.AddData(ref valueSet, () => IsGhostToast, IsGhostToast);
            ValueSetConverter.AddData(ref valueSet, () => IsSilentToast, IsSilentToast);
            ValueSetConverter.AddData(ref valueSet, () => IsSuccessGettingMessage, IsSuccessGettingMessage);

            return valueSet;
        }
    }
}
