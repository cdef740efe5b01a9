using System.Runtime.Serialization;


namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// CompanionDeviceSettings Class
    /// </summary>
    [DataContract]
    public sealed class CompanionDeviceSettings
    {
        /// <summary>
        /// IsClipboardOn
        /// </summary>
        [DataMember]
        public bool IsClipboardOn { get; set; } = false;

        /// <summary>
        /// SmartViewRenderControlWidth
        /// </summary>
        [DataMember]
        public double SmartViewRenderControlWidth { get; set; } = 0;

        /// <summary>
        /// SmartViewRenderControlHeight
        /// </summary>
        [DataMember]
        public double SmartViewRenderControlHeight { get; set; } = 0;
    }
}
