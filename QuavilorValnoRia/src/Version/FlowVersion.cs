using Quavilor.Foundation.Diagnostics;
using System;
using System.Threading.Tasks;
using Windows.System;

namespace Quavilor.ValnoRia.Version
{
    /* SmartView, ValnoRia Version check algorithm
       1. Check whether need to update TargetDevice version. If true, Set (TargetDevice -> HubUI) 
       2. Else check whether need to update PC version. If true, Set (TargetDevice -> PC, ProtocolVersion)
    */
    public abstract class FlowVersion
    {
        private const string TargetValnoRiaName = "PhoneValnoRia";
        private const string PCValnoRiaName = "PCValnoRia";

        protected abstract int PCVersion { get; }
        protected abstract int TargetDeviceVersion { get; set; }
        protected abstract int MinimumTargetDeviceVersion { get; }

        public int GetPCVersion()
        {
            return PCVersion;
        }

        public int GetTargetDeviceVersion()
        {
            return TargetDeviceVersion;
        }

        public void SetTargetDeviceVersion(int version)
        {
            TargetDeviceVersion = version;
        }

        /// <summary>
        /// A device version is accepted when minimum &lt;= device &lt;= PC. With minimum 9 and PC
        /// 12, device 8 fails, 12 passes and 13 fails.
        /// </summary>
        public bool IsAvailableVersion()
        {
            // Logs only when the device and PC versions differ.
            WriteVersionLogIfDifferentVersion();
            if (IsTargetDeviceVersionLowerThanMinVersion() || IsPCVersionLowerThanTargetVersion())
            {
                return false;
            }
            return true;
        }

        private void WriteVersionLogIfDifferentVersion()
        {
            if (TargetDeviceVersion == PCVersion)
            {
                return;
            }
            LogManager.Instance.Write($"Protocol version info : connected device({TargetDeviceVersion}), " +
                $"PC({PCVersion}), minimum connected device({MinimumTargetDeviceVersion})");
        }

        private bool IsTargetDeviceVersionLowerThanMinVersion()
        {
            return TargetDeviceVersion < MinimumTargetDeviceVersion;
        }

        private bool IsPCVersionLowerThanTargetVersion()
        {
            return PCVersion < TargetDeviceVersion;
        }

        public async Task<bool> TriggerUpdateEvent()
        {
            // The device-too-old case is checked first. The result is true only when an update
            // prompt was launched.
            if (IsTargetDeviceVersionLowerThanMinVersion())
            {
                await TriggerTargetDeviceUpdateEvent();
                return true;
            }

            if (IsPCVersionLowerThanTargetVersion())
            {
                await TriggerPCUpdateEvent();
                return true;
            }

            return false;
        }
        private async Task TriggerTargetDeviceUpdateEvent()
        {
            LogManager.Instance.Write("Target Device protocol version is lower than PC protocol version");
            await LaunchNeedToUpdateProtocol(TargetValnoRiaName, TargetDeviceVersion);
        }

        private async Task TriggerPCUpdateEvent()
        {
            LogManager.Instance.Write("PC protocol version is lower than Target Device protocol version");
            // Both prompts pass the connected device's version as PhoneVersion; only Target
            // differs.
            await LaunchNeedToUpdateProtocol(PCValnoRiaName, TargetDeviceVersion);
        }

        private async Task LaunchNeedToUpdateProtocol(string target, int connectedDeviceVersion)
        {
            // Opens the registered protocol handler. The success flag LaunchUriAsync returns is
            // not checked.
            await Launcher.LaunchUriAsync(new System.Uri($"sec-uap-valnoria:NeedToUpdate?Target={target}&PhoneVersion={connectedDeviceVersion}"));
        }

        /// <summary>
        /// Gates features on the device version, compared against the named version constants of
        /// the subclass.
        /// </summary>
        public bool IsTargetDeviceVersionEqualOrHigherThanThisVersion(int version)
        {
            return TargetDeviceVersion >= version;
        }
    }
}
