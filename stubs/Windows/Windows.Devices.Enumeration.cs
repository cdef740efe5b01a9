// Stand-in for the Windows Runtime namespace Windows.Devices.Enumeration (device lists and watchers: empty unless a test adds devices).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        Unknown = 0,
        DeviceInterface = 1,
        Device = 3,
        AssociationEndpoint = 5,
    }

    public enum DeviceWatcherStatus
    {
        Created = 0,
        Started = 1,
        EnumerationCompleted = 2,
        Stopping = 3,
        Stopped = 4,
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired = 0,
        AlreadyUnpaired = 1,
    }

    public sealed class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status)
        {
            Status = status;
        }

        public DeviceUnpairingResultStatus Status { get; }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly DeviceInformation _device;

        internal DeviceInformationPairing(DeviceInformation device)
        {
            _device = device;
        }

        public bool IsPaired => _device.IsPairedValue;

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                lock (_device)
                {
                    if (!_device.IsPairedValue) return new DeviceUnpairingResult(DeviceUnpairingResultStatus.AlreadyUnpaired);
                    _device.IsPairedValue = false;
                    return new DeviceUnpairingResult(DeviceUnpairingResultStatus.Unpaired);
                }
            }));
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly List<DeviceInformation> _devices;

        internal DeviceInformationCollection(List<DeviceInformation> devices)
        {
            _devices = devices;
        }

        public DeviceInformation this[int index] => _devices[index];

        public int Count => _devices.Count;

        public IEnumerator<DeviceInformation> GetEnumerator() => _devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A device known to the system. There are none until a test adds them with <see cref="Add"/>, each under the
    /// selector (AQS string) that finds it: FindAllAsync and watchers return the devices added under their selector.
    /// </summary>
    public sealed class DeviceInformation
    {
        private static readonly List<DeviceInformation> Devices = new List<DeviceInformation>();
        private static readonly List<DeviceWatcher> Watchers = new List<DeviceWatcher>();

        internal bool IsPairedValue;

        private DeviceInformation(string selector, string id, string name, DeviceInformationKind kind, IReadOnlyDictionary<string, object> properties, bool isPaired, bool isEnabled)
        {
            Selector = selector;
            Id = id;
            Name = name;
            Kind = kind;
            Properties = properties ?? new Dictionary<string, object>();
            IsPairedValue = isPaired;
            IsEnabled = isEnabled;
            Pairing = new DeviceInformationPairing(this);
        }

        internal string Selector { get; }

        public string Id { get; }

        public string Name { get; }

        internal DeviceInformationKind Kind { get; }

        public bool IsEnabled { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }

        public DeviceInformationPairing Pairing { get; }

        /// <summary>
        /// Adds a device (as plugged in or paired) that the selector <paramref name="aqsFilter"/> finds; running
        /// watchers of that selector see it added.
        /// </summary>
        public static DeviceInformation Add(string aqsFilter, string id, string name, IDictionary<string, object> properties = null,
            bool isPaired = true, bool isEnabled = true, DeviceInformationKind kind = DeviceInformationKind.Unknown)
        {
            var device = new DeviceInformation(aqsFilter, id, name, kind,
                properties == null ? null : new Dictionary<string, object>(properties), isPaired, isEnabled);
            List<DeviceWatcher> watchers;
            lock (Devices)
            {
                Devices.RemoveAll(d => d.Id == id && d.Selector == aqsFilter);
                Devices.Add(device);
                watchers = Watchers.Where(w => w.Selector == aqsFilter).ToList();
            }
            foreach (var watcher in watchers) watcher.OnAdded(device);
            return device;
        }

        /// <summary>Removes the device with this id (as unplugged); running watchers see it removed.</summary>
        public static void Remove(string id)
        {
            List<DeviceInformation> removed;
            List<DeviceWatcher> watchers;
            lock (Devices)
            {
                removed = Devices.Where(d => d.Id == id).ToList();
                Devices.RemoveAll(d => d.Id == id);
                watchers = Watchers.ToList();
            }
            foreach (var device in removed)
            {
                foreach (var watcher in watchers.Where(w => w.Selector == device.Selector)) watcher.OnRemoved(device);
            }
        }

        internal static List<DeviceInformation> Find(string aqsFilter)
        {
            lock (Devices) return Devices.Where(d => d.Selector == aqsFilter).ToList();
        }

        internal static DeviceInformation FindById(string id)
        {
            lock (Devices) return Devices.FirstOrDefault(d => d.Id == id);
        }

        internal static List<DeviceInformation> All()
        {
            lock (Devices) return Devices.ToList();
        }

        internal static void Track(DeviceWatcher watcher, bool running)
        {
            lock (Devices)
            {
                if (running) Watchers.Add(watcher);
                else Watchers.Remove(watcher);
            }
        }

        /// <summary>
        /// The selector is matched as an exact string against the one given to Add; Windows
        /// evaluates it as an AQS query instead.
        /// </summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
            => AsyncInfo.Run(ct => Task.Run(() => new DeviceInformationCollection(Find(aqsFilter))));

        /// <summary>
        /// A device added with kind Unknown matches any kind asked for, and additionalProperties is
        /// ignored, so Properties hold only what Add was given, where Windows fetches the requested
        /// properties.
        /// </summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
            => AsyncInfo.Run(ct => Task.Run(() => new DeviceInformationCollection(Find(aqsFilter).Where(d => d.Kind == DeviceInformationKind.Unknown || d.Kind == kind).ToList())));

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties)
            => new DeviceWatcher(aqsFilter, null);

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
            => new DeviceWatcher(aqsFilter, kind);
    }

    /// <summary>Reports the devices of its selector: those present when started, then those added and removed.</summary>
    public sealed class DeviceWatcher
    {
        private readonly DeviceInformationKind? _kind;
        private readonly object _lock = new object();

        internal DeviceWatcher(string selector, DeviceInformationKind? kind)
        {
            Selector = selector;
            _kind = kind;
        }

        internal string Selector { get; }

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

        /// <summary>
        /// This stub never raises Updated; Windows raises it when a watched device's properties
        /// change.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        private bool Matches(DeviceInformation device)
            => _kind == null || device.Kind == DeviceInformationKind.Unknown || device.Kind == _kind;

        public void Start()
        {
            lock (_lock)
            {
                if (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.EnumerationCompleted || Status == DeviceWatcherStatus.Stopping)
                {
                    throw new InvalidOperationException("The watcher is already started.");
                }
                Status = DeviceWatcherStatus.Started;
            }
            DeviceInformation.Track(this, true);
            Task.Run(() =>
            {
                foreach (var device in DeviceInformation.Find(Selector).Where(Matches))
                {
                    if (Status != DeviceWatcherStatus.Started) return;
                    Added?.Invoke(this, device);
                }
                lock (_lock)
                {
                    if (Status != DeviceWatcherStatus.Started) return;
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                }
                EnumerationCompleted?.Invoke(this, null);
            });
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (Status != DeviceWatcherStatus.Started && Status != DeviceWatcherStatus.EnumerationCompleted)
                {
                    throw new InvalidOperationException("The watcher is not started.");
                }
                Status = DeviceWatcherStatus.Stopping;
            }
            DeviceInformation.Track(this, false);
            Task.Run(() =>
            {
                lock (_lock) Status = DeviceWatcherStatus.Stopped;
                Stopped?.Invoke(this, null);
            });
        }

        internal void OnAdded(DeviceInformation device)
        {
            if (!Matches(device)) return;
            Task.Run(() => Added?.Invoke(this, device));
        }

        internal void OnRemoved(DeviceInformation device)
        {
            if (!Matches(device)) return;
            Task.Run(() => Removed?.Invoke(this, new DeviceInformationUpdate(device.Id)));
        }
    }
}
