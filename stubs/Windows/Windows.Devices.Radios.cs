// Stand-in for the Windows Runtime namespace Windows.Devices.Radios (radios: none unless a test adds them; they keep the state set).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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

    /// <summary>A radio of the machine: a test adds them with <see cref="Add"/> and sets the user's answer with <see cref="SetAccess"/>.</summary>
    public sealed class Radio
    {
        private static readonly List<Radio> Radios = new List<Radio>();
        private static RadioAccessStatus _access = RadioAccessStatus.Allowed;

        private Radio(RadioKind kind, RadioState state)
        {
            Kind = kind;
            State = state;
        }

        public RadioKind Kind { get; }

        public RadioState State { get; private set; }

        /// <summary>Adds a radio of this kind and state.</summary>
        public static Radio Add(RadioKind kind, RadioState state)
        {
            var radio = new Radio(kind, state);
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

        /// <summary>Sets the state when access is allowed.</summary>
        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var access = _access;
                if (access == RadioAccessStatus.Allowed) State = value;
                return access;
            }));
        }
    }
}
