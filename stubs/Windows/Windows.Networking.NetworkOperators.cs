// Stand-in for the Windows Runtime namespace Windows.Networking.NetworkOperators (the mobile hotspot: off).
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

    /// <summary>The machine's mobile hotspot: Off.</summary>
    public sealed class NetworkOperatorTetheringManager
    {
        private NetworkOperatorTetheringManager()
        {
        }

        public static NetworkOperatorTetheringManager CreateFromConnectionProfile(ConnectionProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            return new NetworkOperatorTetheringManager();
        }

        /// <summary>
        /// This stub always reports Off and never reads the hotspot's real state.
        /// </summary>
        public TetheringOperationalState TetheringOperationalState => TetheringOperationalState.Off;

        public IAsyncOperation<NetworkOperatorTetheringOperationResult> StopTetheringAsync()
        {
            return AsyncInfo.FromResult(new NetworkOperatorTetheringOperationResult(TetheringOperationStatus.Success, string.Empty));
        }
    }
}
