// Stand-in for the Windows Runtime namespace Windows.Devices.Radios (radios: none unless a test adds them; they keep the state set).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Other = 0,
        WiFi = 1,
        MobileBroadband = 2,
        Bluetooth = 3,
        FM = 4,
    }

    public enum RadioState
    {
        Unknown = 0,
        On = 1,
        Off = 2,
        Disabled = 3,
    }

    public enum RadioAccessStatus
    {
        Unspecified = 0,
        Allowed = 1,
        DeniedByUser = 2,
        DeniedBySystem = 3,
    }

    /// <summary>A radio of the machine: a test adds them with <see cref="Add"/> and sets the user's answer with <see cref="SetAccess"/>.</summary>
    public sealed class Radio
    {
        private static readonly List<Radio> Radios = new List<Radio>();
        private static RadioAccessStatus _access = RadioAccessStatus.Allowed;

        private Radio(RadioKind kind, string name, RadioState state)
        {
            Kind = kind;
            Name = name;
            State = state;
        }

        public RadioKind Kind { get; }

        public string Name { get; }

        public RadioState State { get; private set; }

        /// <summary>Adds a radio of this kind and state.</summary>
        public static Radio Add(RadioKind kind, string name, RadioState state)
        {
            var radio = new Radio(kind, name, state);
            lock (Radios) Radios.Add(radio);
            return radio;
        }

        /// <summary>Removes every radio.</summary>
        public static void Clear()
        {
            lock (Radios) Radios.Clear();
        }

        /// <summary>Sets what the user answers to a request for access to the radios.</summary>
        public static void SetAccess(RadioAccessStatus status) => _access = status;

        public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync() => AsyncInfo.FromResult(_access);

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            IReadOnlyList<Radio> radios;
            lock (Radios) radios = Radios.ToList();
            return AsyncInfo.FromResult(radios);
        }

        /// <summary>Sets the state when access is allowed (and the radio is not disabled).</summary>
        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var access = _access;
                if (access == RadioAccessStatus.Allowed && State != RadioState.Disabled) State = value;
                return access;
            }));
        }
    }
}
