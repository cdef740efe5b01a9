/*
 * Carries a text-transfer message and converts it to and from a ValueSet through
 * ValueSetConverter. ToValueSet and the ValueSet constructor use the same member expressions, so
 * both must list the same members for a round trip to keep every value.
 */
using Quavilor.Foundation.Collections;
using Quavilor.Foundation.Diagnostics;
using System;
using Windows.Foundation.Collections;

namespace Quavilor.ValnoRia.Notification.Messages
{
    public class TextTransferMsg
    {
        #region Fields

        public string NotiType;
        public string Title;
        public string Body;
        public string Group;
        public string Tag;
        /// <summary>
        /// Creation time in UTC ticks, set by the other two constructors; the ValueSet constructor
        /// replaces it with the stored value.
        /// </summary>
        public long ID;
        public string UniqueId;
        #endregion

        public string IconPath { get; set; }

        #region Constructors

        public TextTransferMsg()
        {
            ID = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// This is the only constructor that sets NotiType, to the TextTransfer enum name; the
        /// parameterless one leaves it null.
        /// </summary>
        public TextTransferMsg(string title, string body, string iconPath, string group, string tag, string uniqueId)
        {
            ID = DateTime.UtcNow.Ticks;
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
            // If any read throws, the error is logged and construction still succeeds. Fields read
            // before the failure keep their values, later ones stay null, and ID stays 0 since no
            // ticks were assigned.
            try
            {
                // The "as string" casts turn a stored value of another type into null instead of
                // throwing.
                NotiType = ValueSetConverter.GetData(valueset, () => NotiType) as string;
                Title = ValueSetConverter.GetData(valueset, () => Title) as string;
                Body = ValueSetConverter.GetData(valueset, () => Body) as string;
                IconPath = ValueSetConverter.GetData(valueset, () => IconPath) as string;
                Group = ValueSetConverter.GetData(valueset, () => Group) as string;
                Tag = ValueSetConverter.GetData(valueset, () => Tag) as string;
                // Unboxing requires the stored value to be a boxed long; anything else throws and
                // lands in the catch below.
                ID = (long)ValueSetConverter.GetData(valueset, () => ID);
                UniqueId = ValueSetConverter.GetData(valueset, () => UniqueId) as string;
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("(ValueSet inputs): " + e.ToString());
            }
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Returns a new set on each call. ID is added as a long, which matches the unboxing cast
        /// in the ValueSet constructor.
        /// </summary>
        public ValueSet ToValueSet()
        {
            ValueSet value = new ValueSet();

            ValueSetConverter.AddData(ref value, () => NotiType, NotiType);
            ValueSetConverter.AddData(ref value, () => Title, Title);
            ValueSetConverter.AddData(ref value, () => Body, Body);
            ValueSetConverter.AddData(ref value, () => IconPath, IconPath);
            ValueSetConverter.AddData(ref value, () => Group, Group);
            ValueSetConverter.AddData(ref value, () => Tag, Tag);
            ValueSetConverter.AddData(ref value, () => ID, ID);
            ValueSetConverter.AddData(ref value, () => UniqueId, UniqueId);

            return value;
        }
        #endregion
    }
}
