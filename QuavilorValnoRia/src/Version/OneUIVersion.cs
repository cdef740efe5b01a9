using Quavilor.ValnoRia.Exceptions;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Version
{
    /// <summary>
    /// Only PCVersion (5) and the minimum (0) can be read. Any base member that reads
    /// TargetDeviceVersion, IsAvailableVersion included, throws
    /// DesktopAppAccessNotSupportException.
    /// </summary>
    public class OneUIVersion : FlowVersion
    {
        // HUB UI Version 0: Launch Quavilor Flow
        // HUB UI Version 1: SmartView(HUB UI launch Store or SmartView)
        // HUB UI Version 2: SmartThings(HUB UI launch Store or SmartThings)
        // HUB UI Version 3: Flow and TV Multi Payload (Store Link)
        // HUB UI Version 4: Flow and TV Multi Payload (SmartThings/Store Link, Device It)
        // HUB UI Version 5: HubClient supports Galaxy Book
        public const int OneUI2023JanVersion_5_0 = 5;
        const int MinimumTargetDeviceOneUIVersion = 0;
        int targetDeviceVersion = 0;

        public static OneUIVersion Create()
        {
            return new OneUIVersion();
        }

        protected override int PCVersion { get { return OneUI2023JanVersion_5_0; } }
        protected override int TargetDeviceVersion { get { throw new DesktopAppAccessNotSupportException(); } set { throw new DesktopAppAccessNotSupportException(); } }
        protected override int MinimumTargetDeviceVersion { get { return MinimumTargetDeviceOneUIVersion; } }

        /// <summary>
        /// This hides the base method rather than overriding it. Through a FlowVersion reference
        /// the base TriggerUpdateEvent runs, and that also throws once it reads
        /// TargetDeviceVersion.
        /// </summary>
        public new async Task<bool> TriggerUpdateEvent()
        {
            throw new DesktopAppAccessNotSupportException();
        }
    }
}
