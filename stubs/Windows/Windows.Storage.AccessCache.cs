// Stand-in for the Windows Runtime namespace Windows.Storage.AccessCache (the future-access list, kept in a file in the local folder).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.AccessCache
{
    public static class StorageApplicationPermissions
    {
        private static readonly StorageItemAccessList List = new StorageItemAccessList("FutureAccessList.txt");

        public static StorageItemAccessList FutureAccessList => List;
    }

    public struct AccessListEntry
    {
        public string Token;
    }

    public sealed class AccessListEntryView : IReadOnlyList<AccessListEntry>
    {
        private readonly List<AccessListEntry> _entries;

        internal AccessListEntryView(List<AccessListEntry> entries)
        {
            _entries = entries;
        }

        public AccessListEntry this[int index] => _entries[index];

        public int Count => _entries.Count;

        public IEnumerator<AccessListEntry> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Items remembered by token (token, path per line in a file of the local folder), oldest first.</summary>
    public sealed class StorageItemAccessList
    {
        private readonly string _fileName;

        internal StorageItemAccessList(string fileName)
        {
            _fileName = fileName;
        }

        public uint MaximumItemsAllowed => 1000;

        private string FilePath => Path.Combine(ApplicationData.RootPath, _fileName);

        private List<KeyValuePair<string, string>> Load()
        {
            var items = new List<KeyValuePair<string, string>>();
            if (!File.Exists(FilePath)) return items;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var tab = line.IndexOf('\t');
                if (tab > 0) items.Add(new KeyValuePair<string, string>(line.Substring(0, tab), line.Substring(tab + 1)));
            }
            return items;
        }

        private void Save(List<KeyValuePair<string, string>> items)
        {
            File.WriteAllLines(FilePath, items.Select(i => i.Key + "\t" + i.Value));
        }

        public AccessListEntryView Entries
        {
            get
            {
                lock (this) return new AccessListEntryView(Load().Select(i => new AccessListEntry { Token = i.Key }).ToList());
            }
        }

        public string Add(IStorageItem file)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            lock (this)
            {
                var items = Load();
                if (items.Count >= MaximumItemsAllowed) throw new InvalidOperationException("The future-access list is full.");
                var token = Guid.NewGuid().ToString("B").ToUpperInvariant();
                // Only the path is kept, so a moved or renamed item is no longer found; Windows
                // keeps following such an item.
                items.Add(new KeyValuePair<string, string>(token, file.Path));
                Save(items);
                return token;
            }
        }

        public void Remove(string token)
        {
            lock (this)
            {
                var items = Load();
                if (items.RemoveAll(i => i.Key == token) > 0) Save(items);
            }
        }

        public bool ContainsItem(string token)
        {
            lock (this) return Load().Any(i => i.Key == token);
        }

        private string PathOf(string token)
        {
            lock (this)
            {
                var item = Load().FirstOrDefault(i => i.Key == token);
                if (item.Key == null) throw new ArgumentException("The token is not in the list: " + token);
                return item.Value;
            }
        }

        public IAsyncOperation<StorageFolder> GetFolderAsync(string token)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var path = PathOf(token);
                if (!Directory.Exists(path)) throw new FileNotFoundException("The system cannot find the folder specified.", path);
                return StorageFolder.FromPath(path);
            }));
        }

        public IAsyncOperation<IStorageItem> GetItemAsync(string token)
        {
            return AsyncInfo.Run(ct => Task.Run(() =>
            {
                var path = PathOf(token);
                if (Directory.Exists(path)) return (IStorageItem)StorageFolder.FromPath(path);
                if (File.Exists(path)) return StorageFile.FromPath(path);
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }));
        }
    }
}
