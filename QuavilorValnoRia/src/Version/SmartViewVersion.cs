using Quavilor.ValnoRia.Exceptions;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Version
{
    /// <summary>
    /// Only PCVersion (3) and the minimum (0) can be read. Base members that read
    /// TargetDeviceVersion, such as IsAvailableVersion, throw DesktopAppAccessNotSupportException.
    /// </summary>
    public sealed class SmartViewVersion : FlowVersion
    {
        /* SmartView Version History Management
           PC version : Increase by 1 for major version or SDK update
           minimumSmartProtocolVerion : Increase by 1 for introduction of new face of protocol
           SmartProtocolVersion : Increase by 1 for major version or new features
         */
        public const int SmartView2019DecVersion_DynamicPort = 1;
        public const int SmartView2021JanVersion_MouseRightButton = 2;
        public const int SmartView2023JanVersion_SecureLockScreen = 3;
        const int MinimumTargetDeviceSmartViewProtocolVersion = 0;
        int targetDeviceVersion;

        public static SmartViewVersion Create()
        {
            return new SmartViewVersion();
        }

        protected override int PCVersion { get { return SmartView2023JanVersion_SecureLockScreen; } }
        protected override int TargetDeviceVersion { get { throw new DesktopAppAccessNotSupportException(); } set { throw new DesktopAppAccessNotSupportException(); } }
        protected override int MinimumTargetDeviceVersion { get { return MinimumTargetDeviceSmartViewProtocolVersion; } }

        /// <summary>
        /// This hides the base method rather than overriding it. A call through a FlowVersion
        /// reference reaches the base method, which throws on reading TargetDeviceVersion.
        /// </summary>
        public new async Task<bool> TriggerUpdateEvent()
        {
            throw new DesktopAppAccessNotSupportException();
        }
    }
}
