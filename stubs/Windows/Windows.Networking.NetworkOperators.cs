// Stand-in for the Windows Runtime namespace Windows.Networking.NetworkOperators (the mobile hotspot: keeps its on/off state).
using System;
using Windows.Foundation;
using Windows.Networking.Connectivity;

namespace Windows.Networking.NetworkOperators
{
    public enum TetheringOperationalState
    {
        On = 1,
        Off = 2,
        InTransition = 3,
    }

    public enum TetheringOperationStatus
    {
        Success = 0,
    }

    public sealed class NetworkOperatorTetheringOperationResult
    {
        internal NetworkOperatorTetheringOperationResult(TetheringOperationStatus status, string message)
        {
            Status = status;
            AdditionalErrorMessage = message;
        }

        public TetheringOperationStatus Status { get; }

        public string AdditionalErrorMessage { get; }
    }

    /// <summary>The machine's mobile hotspot: Off until started (a test may set the state with <see cref="SetState"/>).</summary>
    public sealed class NetworkOperatorTetheringManager
    {
        private static TetheringOperationalState _state = TetheringOperationalState.Off;

        private NetworkOperatorTetheringManager()
        {
        }

        public static NetworkOperatorTetheringManager CreateFromConnectionProfile(ConnectionProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            return new NetworkOperatorTetheringManager();
        }

        /// <summary>Sets the hotspot's state (as the user would in the system settings).</summary>
        public static void SetState(TetheringOperationalState state) => _state = state;

        public TetheringOperationalState TetheringOperationalState => _state;

        public IAsyncOperation<NetworkOperatorTetheringOperationResult> StopTetheringAsync()
        {
            _state = TetheringOperationalState.Off;
            return AsyncInfo.FromResult(new NetworkOperatorTetheringOperationResult(TetheringOperationStatus.Success, string.Empty));
        }
    }
}
