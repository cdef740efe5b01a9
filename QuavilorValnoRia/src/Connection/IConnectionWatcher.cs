/*
 * Contract for a watcher of available connections. Added carries a ConnectionInformation, Updated
 * and Removed carry a ConnectionInformationUpdate, and StartWatcher and StopWatcher control it.
 */
using Windows.Foundation;

namespace Quavilor.ValnoRia.Connection
{
    public interface IConnectionWatcher
    {
        event TypedEventHandler<IConnectionWatcher, ConnectionInformation> Added;
        event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Updated;
        event TypedEventHandler<IConnectionWatcher, ConnectionInformationUpdate> Removed;
        event TypedEventHandler<IConnectionWatcher, object> Stopped;
        event TypedEventHandler<IConnectionWatcher, object> EnumerationCompleted;

        void StartWatcher();
        void StopWatcher();
    }
}
