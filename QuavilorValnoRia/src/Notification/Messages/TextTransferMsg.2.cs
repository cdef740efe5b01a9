/*
 * Carries a text-transfer message between processes as a ValueSet. The parameterized constructor
 * fills the message and sets NotiType to TextTransfer. ToValueSet writes eight members and the
 * ValueSet constructor reads the same eight back, so a message survives a round trip. The
 * parameterless constructor leaves NotiType and the text fields null.
 */
using Quavilor.Foundation.Collections;
using Quavilor.Foundation.Diagnostics;
using System;
using Windows.Foundation.Collections;

namespace Quavilor.ValnoRia.Notification.Messages
{
    public class TextTransferMsg
    {
        public string NotiType;
        public string Title;
        public string Body;
        public string Group;
        public string Tag;
        public string IconPath { get; set; }

        public long ID;
        public string UniqueId;

        public TextTransferMsg()
        {
            // ID is taken from the current UTC ticks. The ValueSet constructor overwrites it with
            // the stored value.
            ID = DateTime.UtcNow.Ticks;
        }

        public TextTransferMsg(string title, string body, string iconPath, string group, string tag, string uniqueId)
        {
            ID = DateTime.UtcNow.Ticks;

            // Message info
            NotiType = InterProcessMsgType.TextTransfer.ToString();


            Title = title;
            Body = body;
            IconPath = iconPath;
            Group = group;
            Tag = tag;
            UniqueId = uniqueId;
        }

        public TextTransferMsg(ValueSet valueset)
        {
            try
            {
                // Each read passes a lambda naming the member. ToValueSet passes the same lambdas,
                // so both sides refer to the same member.
                this.NotiType = ValueSetConverter.GetData(valueset, () => NotiType) as string;
                this.Title = ValueSetConverter.GetData(valueset, () => Title) as string;
                this.Body = ValueSetConverter.GetData(valueset, () => Body) as string;
                this.IconPath = ValueSetConverter.GetData(valueset, () => IconPath) as string;
                this.Group = ValueSetConverter.GetData(valueset, () => Group) as string;
                this.Tag = ValueSetConverter.GetData(valueset, () => Tag) as string;
                // Unboxing to long throws when GetData returns null or a non-long value. The catch
                // then logs the error, the earlier fields keep their values and UniqueId stays
                // null.
                this.ID = (long)ValueSetConverter.GetData(valueset, () => ID);
                this.UniqueId = ValueSetConverter.GetData(valueset, () => UniqueId) as string;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("(ValueSet inputs): " + ex.ToString());
            }
        }

        public ValueSet ToValueSet()
        {
            ValueSet valueset = new ValueSet();

            // Writes the members in the same order the ValueSet constructor reads them.
            ValueSetConverter.AddData(ref valueset, () => NotiType, NotiType);
            ValueSetConverter.AddData(ref valueset, () => Title, Title);
            ValueSetConverter.AddData(ref valueset, () => Body, Body);
            ValueSetConverter.AddData(ref valueset, () => IconPath, IconPath);
            ValueSetConverter.AddData(ref valueset, () => Group, Group);
            ValueSetConverter.AddData(ref valueset, () => Tag, Tag);
            ValueSetConverter.AddData(ref valueset, () => ID, ID);
            ValueSetConverter.AddData(ref valueset, () => UniqueId, UniqueId);

            return valueset;
        }
    }
}
