/*
 * Defines the JSON contract for a URL transfer's title, body and protocol version, and a
 * URL-transfer message that converts to and from a ValueSet. ToValueSet and the ValueSet
 * constructor use the same member expressions through ValueSetConverter, so a message written by
 * one can be read by the other.
 */
using System;
using System.Runtime.Serialization;
using Windows.Foundation.Collections;
using Quavilor.Foundation.Collections;
using System.Linq.Expressions;

namespace Quavilor.ValnoRia.Notification.Messages
{
    [DataContract]
    public sealed class UrlTransferInfo
    {

        public UrlTransferInfo()
        { 
        }

        [DataMember(Name = "Title")]
        public string Title { get; set; }

        [DataMember(Name = "Body")]
        public string Body { get; set; }

        /// <summary>
        /// Serialized under the name "VERSION", not "ProtocolVersion".
        /// </summary>
        [DataMember(Name = "VERSION")]
        public int ProtocolVersion { get; set; }

    }




    public class UrlTransferMsg
    {
        public string IconPath { get; set; }
        public string NotiType;
        public string Title;
        public string Body;
        public string Group;
        public string Tag;
        public long ID;

        /// <summary>
        /// Sets only ID, from the current UTC tick count; all text fields stay null.
        /// </summary>
        public UrlTransferMsg()
        {
            ID = DateTime.UtcNow.Ticks;
        }
        public UrlTransferMsg(
            string title, string body, string iconPath, 
            string group, string tag)
        {
            ID = DateTime.UtcNow.Ticks;
            // Marks the message as a URL transfer by storing the enum member's name as text.
            NotiType = InterProcessMsgType.UrlTransfer.ToString();
            Title = title;
            Body = body;
            IconPath = iconPath;
            Group = group;
            Tag = tag;
        }

        public UrlTransferMsg(ValueSet valueset)
        {
            // Fields are read in order, and an exception is logged rather than thrown. Fields read
            // before the failure keep their values, the rest stay at their defaults, and ID stays
            // 0 unless its own read succeeds.
            try
            {
                NotiType = ValueSetConverter.GetData(valueset, () => NotiType) as string;
                Title = ValueSetConverter.GetData(valueset, () => Title) as string;
                Body = ValueSetConverter.GetData(valueset, () => Body) as string;
                IconPath = ValueSetConverter.GetData(valueset, () => IconPath) as string;
                Group = ValueSetConverter.GetData(valueset, () => Group) as string;
                Tag = ValueSetConverter.GetData(valueset, () => Tag) as string;
                // The stored ID value is unboxed straight to long, which throws if it is missing
                // or is not a long.
                ID = (long)ValueSetConverter.GetData(valueset, () => ID);
            }
            catch (Exception e)
            {
                Quavilor.Foundation.Diagnostics.LogManager.Instance.Write("(ValueSet inputs): " + e.ToString());
            }
        }

        public ValueSet ToValueSet()
        {
            ValueSet valueset = new ValueSet();
            ValueSetConverter.AddData(ref valueset, () => NotiType, NotiType);
            ValueSetConverter.AddData(ref valueset, () => Title, Title);
            ValueSetConverter.AddData(ref valueset, () => Body, Body);
            ValueSetConverter.AddData(ref valueset, () => IconPath, IconPath);
            ValueSetConverter.AddData(ref valueset, () => Group, Group);
            ValueSetConverter.AddData(ref valueset, () => Tag, Tag);
            ValueSetConverter.AddData(ref valueset, () => ID, ID);
            return valueset;
        }
    }
}
