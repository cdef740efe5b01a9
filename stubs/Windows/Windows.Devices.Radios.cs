// Stand-in for the Windows Runtime namespace Windows.Devices.Radios (radios: none).
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        WiFi = 1,
        Bluetooth = 3,
    }

    public enum RadioState
    {
        On = 1,
        Off = 2,
    }

    public enum RadioAccessStatus
    {
        Allowed = 1,
        DeniedByUser = 2,
    }

    /// <summary>A radio of the machine: there are none here, and access to them is allowed.</summary>
    public sealed class Radio
    {
        private Radio()
        {
        }

        public RadioKind Kind { get; }

        public RadioState State { get; private set; }

        public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync() => AsyncInfo.FromResult(RadioAccessStatus.Allowed);

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync() => AsyncInfo.FromResult<IReadOnlyList<Radio>>(new Radio[0]);

        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            State = value;
            return AsyncInfo.FromResult(RadioAccessStatus.Allowed);
        }
    }
}
