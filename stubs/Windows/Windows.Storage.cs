// Stand-in for the Windows Runtime namespace Windows.Storage (app data folder and settings, files and folders on disk).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3,
    }

    public enum NameCollisionOption
    {
        ReplaceExisting = 1,
    }

    public enum FileAccessMode
    {
        Read = 0,
        ReadWrite = 1,
    }

    public enum StorageDeleteOption
    {
        PermanentDelete = 1,
    }

    public enum KnownLibraryId
    {
        Pictures = 1,
    }

    public interface IStorageItem
    {
        string Path { get; }
    }

    public interface IStorageFolder : IStorageItem
    {
    }

    /// <summary>
    /// The app's data: LocalFolder is a folder on disk (the environment variable QUAVILOR_APPDATA, else a folder
    /// under the user's local application data); LocalSettings persist in a file in that folder.
    /// </summary>
    public sealed class ApplicationData
    {
        internal const string RootVariable = "QUAVILOR_APPDATA";
        internal const string SettingsFileName = "LocalSettings.xml";

        private static readonly object CurrentLock = new object();
        private static ApplicationData _current;

        private ApplicationData(string root)
        {
            Directory.CreateDirectory(root);
            LocalFolder = new StorageFolder(root);
            LocalSettings = new ApplicationDataContainer(global::System.IO.Path.Combine(root, SettingsFileName));
        }

        public static ApplicationData Current
        {
            get
            {
                lock (CurrentLock)
                {
                    var root = RootPath;
                    // Windows keeps one ApplicationData for the app; here a new one is made
                    // whenever the root folder changes, so a caller holding the old one keeps the
                    // old folder and settings.
                    if (_current == null || _current.LocalFolder.Path != root) _current = new ApplicationData(root);
                    return _current;
                }
            }
        }

        /// <summary>The folder that holds the app's data; created when missing.</summary>
        internal static string RootPath
        {
            get
            {
                // Taken from an environment variable or the user's local application data, whereas
                // in Windows LocalFolder is the app package's own data folder.
                var root = Environment.GetEnvironmentVariable(RootVariable);
                if (string.IsNullOrEmpty(root))
                {
                    root = global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quavilor", "LocalState");
                }
                root = global::System.IO.Path.GetFullPath(root);
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public StorageFolder LocalFolder { get; }

        public ApplicationDataContainer LocalSettings { get; }

        public event TypedEventHandler<ApplicationData, object> DataChanged;

        public void SignalDataChanged()
        {
            DataChanged?.Invoke(this, null);
        }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string file)
        {
            Values = new SettingsPropertySet(file);
        }

        public IPropertySet Values { get; }
    }

    /// <summary>
    /// Settings saved to an XML file on every change and read again when the file changed on disk; each value keeps
    /// the type it was stored with. Storing null removes the key.
    /// </summary>
    internal sealed class SettingsPropertySet : IPropertySet
    {
        private readonly string _file;
        private Dictionary<string, object> _values = new Dictionary<string, object>();
        private DateTime _loadedWriteTime = DateTime.MinValue;
        private long _loadedLength = -1;

        public SettingsPropertySet(string file)
        {
            _file = file;
        }

        private Dictionary<string, object> Fresh()
        {
            var info = new FileInfo(_file);
            if (!info.Exists)
            {
                if (_loadedLength != -1) _values = new Dictionary<string, object>();
                _loadedLength = -1;
                return _values;
            }
            if (info.LastWriteTimeUtc != _loadedWriteTime || info.Length != _loadedLength)
            {
                var doc = new XmlDocument();
                doc.Load(_file);
                _values = SettingsSerializer.ReadValues(doc.DocumentElement);
                _loadedWriteTime = info.LastWriteTimeUtc;
                _loadedLength = info.Length;
            }
            return _values;
        }

        private void Save()
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("settings");
            doc.AppendChild(root);
            SettingsSerializer.WriteValues(root, _values);
            var temp = _file + ".tmp";
            doc.Save(temp);
            if (File.Exists(_file)) File.Delete(_file);
            File.Move(temp, _file);
            var info = new FileInfo(_file);
            _loadedWriteTime = info.LastWriteTimeUtc;
            _loadedLength = info.Length;
        }

        public object this[string key]
        {
            get
            {
                lock (this)
                {
                    object value;
                    return Fresh().TryGetValue(key, out value) ? SettingsSerializer.Copy(value) : null;
                }
            }
            set
            {
                lock (this)
                {
                    var values = Fresh();
                    if (value == null) values.Remove(key);
                    else values[key] = SettingsSerializer.Copy(SettingsSerializer.Check(value));
                    Save();
                }
            }
        }

        public ICollection<string> Keys
        {
            get { lock (this) return Fresh().Keys.ToList(); }
        }

        public ICollection<object> Values
        {
            get { lock (this) return Fresh().Values.Select(SettingsSerializer.Copy).ToList(); }
        }

        public int Count
        {
            get { lock (this) return Fresh().Count; }
        }

        public bool IsReadOnly => false;

        public void Add(string key, object value)
        {
            lock (this)
            {
                var values = Fresh();
                if (values.ContainsKey(key)) throw new ArgumentException("An item with the same key has already been added.");
                values[key] = SettingsSerializer.Copy(SettingsSerializer.Check(value));
                Save();
            }
        }

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);

        public void Clear()
        {
            lock (this)
            {
                Fresh().Clear();
                Save();
            }
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            lock (this)
            {
                object value;
                return Fresh().TryGetValue(item.Key, out value) && Equals(value, item.Value);
            }
        }

        public bool ContainsKey(string key)
        {
            lock (this) return Fresh().ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            lock (this) Snapshot().CopyTo(array, arrayIndex);
        }

        private List<KeyValuePair<string, object>> Snapshot()
            => Fresh().Select(p => new KeyValuePair<string, object>(p.Key, SettingsSerializer.Copy(p.Value))).ToList();

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            lock (this) return Snapshot().GetEnumerator();
        }

        public bool Remove(string key)
        {
            lock (this)
            {
                var removed = Fresh().Remove(key);
                if (removed) Save();
                return removed;
            }
        }

        public bool Remove(KeyValuePair<string, object> item) => Contains(item) && Remove(item.Key);

        public bool TryGetValue(string key, out object value)
        {
            lock (this)
            {
                var found = Fresh().TryGetValue(key, out value);
                value = SettingsSerializer.Copy(value);
                return found;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Writes and reads setting values with their types.</summary>
    internal static class SettingsSerializer
    {
        private static readonly Dictionary<string, Type> Types = new[]
        {
            typeof(bool), typeof(byte), typeof(char), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string), typeof(Guid),
            typeof(DateTimeOffset), typeof(TimeSpan),
        }.ToDictionary(t => t.Name);

        public static object Check(object value)
        {
            if (value is ApplicationDataCompositeValue composite)
            {
                foreach (var item in composite) if (item.Value != null) Check(item.Value);
                return value;
            }
            // Only the exact types listed pass; Windows also stores Point, Size, Rect and arrays,
            // which throw here.
            if (!Types.ContainsKey(value.GetType().Name) || Types[value.GetType().Name] != value.GetType())
            {
                throw new ArgumentException("Data of this type is not supported: " + value.GetType().FullName);
            }
            return value;
        }

        public static object Copy(object value)
        {
            if (value is ApplicationDataCompositeValue composite)
            {
                var copy = new ApplicationDataCompositeValue();
                foreach (var item in composite) copy[item.Key] = Copy(item.Value);
                return copy;
            }
            return value;
        }

        public static void WriteValues(XmlElement parent, IEnumerable<KeyValuePair<string, object>> values)
        {
            foreach (var item in values)
            {
                if (item.Value == null) continue;
                var element = parent.OwnerDocument.CreateElement("value");
                element.SetAttribute("key", item.Key);
                if (item.Value is ApplicationDataCompositeValue composite)
                {
                    element.SetAttribute("type", "Composite");
                    WriteValues(element, composite);
                }
                else
                {
                    element.SetAttribute("type", item.Value.GetType().Name);
                    element.InnerText = ToText(item.Value);
                }
                parent.AppendChild(element);
            }
        }

        public static Dictionary<string, object> ReadValues(XmlElement parent)
        {
            var values = new Dictionary<string, object>();
            if (parent == null) return values;
            foreach (XmlElement element in parent.ChildNodes.OfType<XmlElement>())
            {
                var key = element.GetAttribute("key");
                var type = element.GetAttribute("type");
                if (type == "Composite")
                {
                    var composite = new ApplicationDataCompositeValue();
                    foreach (var item in ReadValues(element)) composite[item.Key] = item.Value;
                    values[key] = composite;
                }
                else if (Types.ContainsKey(type))
                {
                    values[key] = FromText(Types[type], element.InnerText);
                }
            }
            return values;
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case string s: return s;
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case DateTimeOffset o: return o.ToString("o", CultureInfo.InvariantCulture);
                case TimeSpan t: return t.Ticks.ToString(CultureInfo.InvariantCulture);
                case char c: return ((int)c).ToString(CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static object FromText(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan)) return new TimeSpan(long.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(char)) return (char)int.Parse(text, CultureInfo.InvariantCulture);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A group of settings stored and read back as one value.</summary>
    public sealed class ApplicationDataCompositeValue : Dictionary<string, object>, IPropertySet
    {
        // A missing key reads as null, and storing null removes the key.
        public new object this[string key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set
            {
                if (value == null) Remove(key);
                else base[key] = value;
            }
        }

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
    }

    internal static class StorageErrors
    {
        public static IOException AlreadyExists(string path)
            => new IOException("Cannot create a file when that file already exists. (" + path + ")", unchecked((int)0x800700B7));

        public static string UniquePath(string folder, string name, bool isFile)
        {
            var path = global::System.IO.Path.Combine(folder, name);
            var stem = isFile ? global::System.IO.Path.GetFileNameWithoutExtension(name) : name;
            var ext = isFile ? global::System.IO.Path.GetExtension(name) : string.Empty;
            for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
            {
                path = global::System.IO.Path.Combine(folder, stem + " (" + i + ")" + ext);
            }
            return path;
        }
    }

    public sealed class StorageFolder : IStorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = global::System.IO.Path.GetFullPath(path);
        }

        internal static StorageFolder FromPath(string path) => new StorageFolder(path);

        public string Path { get; }

        public StorageItemContentProperties Properties => new StorageItemContentProperties(Path);

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                // No access check is made and a relative path resolves against the current
                // directory, whereas Windows wants an absolute path the app may reach.
                if (!Directory.Exists(path)) throw new FileNotFoundException("The system cannot find the folder specified.", path);
                return new StorageFolder(path);
            }));
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName)
            => CreateFileAsync(desiredName, CreationCollisionOption.FailIfExists);

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var path = global::System.IO.Path.Combine(Path, desiredName);
                if (File.Exists(path))
                {
                    switch (options)
                    {
                        case CreationCollisionOption.FailIfExists: throw StorageErrors.AlreadyExists(path);
                        case CreationCollisionOption.OpenIfExists: return new StorageFile(path);
                        case CreationCollisionOption.GenerateUniqueName: path = StorageErrors.UniquePath(Path, desiredName, true); break;
                    }
                }
                File.WriteAllBytes(path, new byte[0]);
                return new StorageFile(path);
            }));
        }

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var path = global::System.IO.Path.Combine(Path, desiredName);
                if (Directory.Exists(path))
                {
                    switch (options)
                    {
                        case CreationCollisionOption.FailIfExists: throw StorageErrors.AlreadyExists(path);
                        case CreationCollisionOption.GenerateUniqueName: path = StorageErrors.UniquePath(Path, desiredName, false); break;
                        case CreationCollisionOption.ReplaceExisting: Directory.Delete(path, true); break;
                    }
                }
                Directory.CreateDirectory(path);
                return new StorageFolder(path);
            }));
        }

        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var path = global::System.IO.Path.Combine(Path, name);
                if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
                return new StorageFile(path);
            }));
        }

        public IAsyncOperation<StorageFolder> GetFolderAsync(string name)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var path = global::System.IO.Path.Combine(Path, name);
                if (!Directory.Exists(path)) throw new FileNotFoundException("The system cannot find the folder specified.", path);
                return new StorageFolder(path);
            }));
        }
    }

    public sealed class StorageFile : IStorageItem
    {
        internal StorageFile(string path)
        {
            Path = global::System.IO.Path.GetFullPath(path);
        }

        internal static StorageFile FromPath(string path) => new StorageFile(path);

        public string Path { get; }

        public string Name => global::System.IO.Path.GetFileName(Path);

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
                return new StorageFile(path);
            }));
        }

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                Stream stream = accessMode == FileAccessMode.Read
                    ? new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                    : new FileStream(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete);
                return (IRandomAccessStream)new StreamAdapter(stream);
            }));
        }

        public IAsyncAction DeleteAsync(StorageDeleteOption option)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                if (!File.Exists(Path)) throw new FileNotFoundException("The system cannot find the file specified.", Path);
                File.Delete(Path);
            }));
        }

        public IAsyncOperation<StorageFile> CopyAsync(IStorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var target = global::System.IO.Path.Combine(destinationFolder.Path, desiredNewName);
                if (File.Exists(target) && option != NameCollisionOption.ReplaceExisting) throw StorageErrors.AlreadyExists(target);
                File.Copy(Path, target, true);
                return new StorageFile(target);
            }));
        }

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync()
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var info = new FileInfo(Path);
                if (!info.Exists) throw new FileNotFoundException("The system cannot find the file specified.", Path);
                return new BasicProperties(new DateTimeOffset(info.LastWriteTime));
            }));
        }
    }

    /// <summary>Content properties of an item; reads "System.FreeSpace" (the free bytes of its volume, ulong).</summary>
    public sealed class StorageItemContentProperties
    {
        private readonly string _path;

        internal StorageItemContentProperties(string path)
        {
            _path = path;
        }

        public IAsyncOperation<IDictionary<string, object>> RetrievePropertiesAsync(IEnumerable<string> propertiesToRetrieve)
        {
            var names = propertiesToRetrieve.ToList();
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                IDictionary<string, object> result = new Dictionary<string, object>();
                foreach (var name in names)
                {
                    // Only System.FreeSpace is answered and other names are left out of the
                    // result, whereas Windows returns many other system properties.
                    if (name == "System.FreeSpace") result[name] = FreeSpace(_path);
                }
                return result;
            }));
        }

        private static ulong FreeSpace(string path)
        {
            var full = global::System.IO.Path.GetFullPath(path);
            var drive = DriveInfo.GetDrives()
                .Where(d => { try { return d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            if (drive == null) throw new IOException("No volume found for " + full);
            return (ulong)drive.AvailableFreeSpace;
        }
    }

    public sealed class StorageLibrary
    {
        private StorageLibrary(StorageFolder saveFolder)
        {
            SaveFolder = saveFolder;
        }

        public StorageFolder SaveFolder { get; }

        /// <summary>The library of this id (the one called is Pictures: the user's pictures folder).</summary>
        public static IAsyncOperation<StorageLibrary> GetLibraryAsync(KnownLibraryId libraryId)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                // Always the user's pictures folder whatever the id, whereas in Windows each
                // library id names its own library.
                var path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (string.IsNullOrEmpty(path)) path = global::System.IO.Path.Combine(ApplicationData.RootPath, "Libraries", libraryId.ToString());
                Directory.CreateDirectory(path);
                return new StorageLibrary(new StorageFolder(path));
            }));
        }
    }
}
