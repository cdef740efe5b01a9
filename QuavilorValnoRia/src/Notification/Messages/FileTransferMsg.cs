/*
 * Carries a file transfer notification between processes. One constructor builds it from
 * sender-supplied parallel arrays where index i describes one file. Another reads every field back
 * from a ValueSet, and ToValueSet writes the same fields, so the two must list the same members.
 * SaveFromBase64Strings decodes received file contents into a download folder and rewrites
 * FileNames with the names actually created. SaveDataToPath copies the fields into a
 * FileTransferInfo and writes it as JSON text named after ID.
 */
using Quavilor.Data.Json;
using Quavilor.Foundation.Collections;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Notification.Messages
{
    /// <summary>
    /// Class for file transfer message.
    /// </summary>
    public class FileTransferMsg
    {
        /// <summary>
        /// Uri to launch after starting app by notification
        /// </summary>
        public Uri LaunchUri
        {
            // Built fresh on each read from the current ID, so an ID of 42 yields
            // "sec-uap-valnoria:share?Tag=FileTransfer;ID=42".
            get { return new Uri("sec-uap-valnoria:share?Tag=FileTransfer;ID=" + ID.ToString()); }
        }

        /// <summary>
        /// A type indicating FileTransferMessage
        /// </summary>
        public string NotiType;

        /// <summary>
        /// Title to notify
        /// </summary>
        public string Title;

        /// <summary>
        /// Body message to notify
        /// </summary>
        public string Body;

        /// <summary>
        /// Global Unique ID
        /// </summary>
        public long ID;

        public bool IsSending;
        
        /// <summary>
        /// Set by SaveFromBase64Strings to the number of files it wrote; the sending constructor
        /// starts it at zero.
        /// </summary>
        public int SavedCount;

        /// <summary>
        /// Neither constructor with arguments fills this; it arrives only through the ValueSet
        /// constructor or by direct assignment.
        /// </summary>
        public string MacAddress;

        public int SucceedCount;

        public int FailedCount;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public FileTransferMsg()
        {            
            // ID is the UTC tick count at construction; it also appears in LaunchUri and names the
            // file SaveDataToPath creates.
            ID = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Constructor for sending file
        /// </summary>
        public FileTransferMsg(string title, string body, string createTicks, string[] fileNames, ulong[] fileSizes, bool isSending, Guid[] uniqueIds = null, Guid[] fileGuids = null, Guid[] folderGuids = null, string[] fileTokens = null, string[] relativeFilePaths = null, string[] dropFolderPaths = null, bool isOnlyForUIUpdate = false, bool addItemByForce = false)
        {
            ID = DateTime.UtcNow.Ticks;
            UniqueIds = uniqueIds;
            // The enum member's name as text marks the message kind for whoever reads the
            // ValueSet.
            NotiType = InterProcessMsgType.FileTransfer.ToString();
            Title = title;
            Body = body;
            CreatedTicks = createTicks;
            FileNames = fileNames;
            FileSizes = fileSizes;
            FileGuids = fileGuids;
            FolderGuids = folderGuids;
            FileTokens = fileTokens;
            IsSending = isSending;
            SavedCount = 0;
            SucceedCount = 0;
            FailedCount = 0;
            RelativeFilePaths = relativeFilePaths;
            DropFolderPaths = dropFolderPaths;
            // (-1, -1) is the drop position given to every message built by this constructor.
            DropPoint = new Point(-1, -1);
            IsOnlyForUIUpdate = isOnlyForUIUpdate;
            AddItemByForce = addItemByForce;
        }

        /// <summary>
        /// Constructor restoring a message from a value set
        /// </summary>
        /// <param name="valueset"></param>
        public FileTransferMsg(ValueSet valueset)
        {            
            // A missing or mistyped entry throws at the value-type casts (long, bool, int, Point),
            // while the "as" casts just give null. Either way, fields before the failure keep
            // their restored values. Fields after it keep their defaults; for example, ID stays 0
            // if the first read fails, because this constructor does not set ID beforehand.
            try
            {
                ID = (long)ValueSetConverter.GetData(valueset, () => ID);
                UniqueIds = ValueSetConverter.GetData(valueset, () => UniqueIds) as Guid[];
                NotiType = ValueSetConverter.GetData(valueset, () => NotiType) as string;
                Title = ValueSetConverter.GetData(valueset, () => Title) as string;
                Body = ValueSetConverter.GetData(valueset, () => Body) as string;
                CreatedTicks = ValueSetConverter.GetData(valueset, () => CreatedTicks) as string;
                FileNames = ValueSetConverter.GetData(valueset, () => FileNames) as string[];
                FileSizes = ValueSetConverter.GetData(valueset, () => FileSizes) as ulong[];
                FileGuids = ValueSetConverter.GetData(valueset, () => FileGuids) as Guid[];
                FolderGuids = ValueSetConverter.GetData(valueset, () => FolderGuids) as Guid[];
                FileTokens = ValueSetConverter.GetData(valueset, () => FileTokens) as string[];
                IsSending = (bool)ValueSetConverter.GetData(valueset, () => IsSending);
                SavedCount = (int)ValueSetConverter.GetData(valueset, () => SavedCount);
                MacAddress = ValueSetConverter.GetData(valueset, () => MacAddress) as string;
                SucceedCount = (int)ValueSetConverter.GetData(valueset, () => SucceedCount);
                FailedCount = (int)ValueSetConverter.GetData(valueset, () => FailedCount);
                RelativeFilePaths = ValueSetConverter.GetData(valueset, () => RelativeFilePaths) as string[];
                DropFolderPaths = ValueSetConverter.GetData(valueset, () => DropFolderPaths) as string[];
                DropPoint = (Point)ValueSetConverter.GetData(valueset, () => DropPoint);
                IsOnlyForUIUpdate = (bool)ValueSetConverter.GetData(valueset, () => IsOnlyForUIUpdate);
                AddItemByForce = (bool)ValueSetConverter.GetData(valueset, () => AddItemByForce);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the caller receives a partly filled
                // object rather than an error.
                LogManager.Instance.Write($"(ValueSet inputs): {e.ToString()}");
            }
        }

        /// <summary>
        /// Writes the same members, in the same order, that the ValueSet constructor reads; a new
        /// field needs adding to both or it is lost on the round trip.
        /// </summary>
        public ValueSet ToValueSet()
        {
            var valueset = new ValueSet();
            ValueSetConverter.AddData(ref valueset, () => ID, ID);            
            ValueSetConverter.AddData(ref valueset, () => UniqueIds, UniqueIds);
            ValueSetConverter.AddData(ref valueset, () => NotiType, this.NotiType);
            ValueSetConverter.AddData(ref valueset, () => Title, this.Title);
            ValueSetConverter.AddData(ref valueset, () => Body, this.Body);            
            ValueSetConverter.AddData(ref valueset, () => CreatedTicks, this.CreatedTicks);
            ValueSetConverter.AddData(ref valueset, () => FileNames, this.FileNames);
            ValueSetConverter.AddData(ref valueset, () => FileSizes, this.FileSizes);
            ValueSetConverter.AddData(ref valueset, () => FileGuids, this.FileGuids);
            ValueSetConverter.AddData(ref valueset, () => FolderGuids, this.FolderGuids);
            ValueSetConverter.AddData(ref valueset, () => FileTokens, this.FileTokens);
            ValueSetConverter.AddData(ref valueset, () => IsSending, this.IsSending);
            ValueSetConverter.AddData(ref valueset, () => SavedCount, this.SavedCount);
            ValueSetConverter.AddData(ref valueset, () => MacAddress, this.MacAddress);
            ValueSetConverter.AddData(ref valueset, () => SucceedCount, this.SucceedCount);
            ValueSetConverter.AddData(ref valueset, () => FailedCount, this.FailedCount);
            ValueSetConverter.AddData(ref valueset, () => RelativeFilePaths, this.RelativeFilePaths);
            ValueSetConverter.AddData(ref valueset, () => DropFolderPaths, this.DropFolderPaths);
            ValueSetConverter.AddData(ref valueset, () => DropPoint, this.DropPoint);
            ValueSetConverter.AddData(ref valueset, () => IsOnlyForUIUpdate, this.IsOnlyForUIUpdate);
            ValueSetConverter.AddData(ref valueset, () => AddItemByForce, this.AddItemByForce);
            return valueset;
        }

        /// <summary>
        /// Index i lines up with FileSizes, FileGuids, FileTokens and the other per-file arrays;
        /// SaveFromBase64Strings replaces entries with the names it actually created.
        /// </summary>
        public string[] FileNames;

        public ulong[] FileSizes;

        public Guid[] FileGuids;

        public Guid[] FolderGuids;

        public string[] FileTokens;

        /// <summary>
        /// A list of each file binary
        /// </summary>
        internal async Task SaveFromBase64Strings(string downloadFolder, List<string> fileBinaries)
        {
            // Fails if the path does not resolve to an existing folder, before any file is
            // written.
            StorageFolder downloadFolderObj = await StorageFolder.GetFolderFromPathAsync(downloadFolder);
            int i = 0;

            // The i-th binary is paired with FileNames[i], so more binaries than names throws an
            // index error partway through the loop.
            foreach (var fileBinary in fileBinaries)
            {
                byte[] fileBinaryByteArray =  Convert.FromBase64String(fileBinary);
                
                var fileName = FileNames[i];

                // Keeps only the part after the last backslash, so "docs\\sub\\a.txt" becomes
                // "a.txt"; a name without a backslash is left as it is.
                string[] fileNames = fileName.Split('\\');
                if (fileNames != null && fileNames.Count() > 0)
                {
                    fileName = fileNames.Last();
                }

                // With GenerateUniqueName, an existing file of the same name leads the system to
                // pick a different name instead of overwriting.
                StorageFile file = await downloadFolderObj.CreateFileAsync(fileName, CreationCollisionOption.GenerateUniqueName);

                using (var outFS = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    await outFS.WriteAsync(fileBinaryByteArray.AsBuffer());
                    await outFS.FlushAsync();
                }

                // Stores the name actually created, which may differ from the requested one
                // because of the collision option above.
                FileNames[i] = file.Name;

                i++;
                fileBinaryByteArray = null;
                file = null;
            }

            // Only reached when every file was saved. If a write throws, SavedCount stays
            // unchanged even though earlier files remain on disk.
            SavedCount = i;
        }

        /// <summary>
        /// Restored from and written to the ValueSet and copied into the saved JSON, alongside
        /// AddItemByForce.
        /// </summary>
        public bool IsOnlyForUIUpdate = false;

        public bool AddItemByForce = false;

        public Guid[] UniqueIds;

        public string CreatedTicks;

        public string[] RelativeFilePaths;

        public string[] DropFolderPaths;

        /// <summary>
        /// Carried unchanged through the ValueSet and into the saved JSON.
        /// </summary>
        public Point DropPoint;

        /// <summary>
        /// Title, Body, NotiType and the three counters are not copied into FileTransferInfo, so
        /// they are absent from the saved file.
        /// </summary>
        public async Task SaveDataToPath(string path)
        {
            FileTransferInfo fti = new FileTransferInfo();
            fti.UniqueIds = UniqueIds?.ToList();
            fti.CreatedTicks = CreatedTicks;
            // FileNames and FileSizes are converted without a null check, so both must be set; the
            // other arrays may be null and become null lists.
            fti.FileNames = FileNames.ToList();
            fti.FileSizes = FileSizes.ToList();
            fti.FileGuids = FileGuids?.ToList();
            fti.FolderGuids = FolderGuids?.ToList();
            fti.FileTokens = FileTokens?.ToList();
            fti.IsSending = IsSending;
            fti.MacAddress = MacAddress;
            fti.RelativeFilePaths = RelativeFilePaths?.ToList();
            fti.DropFolderPaths = DropFolderPaths?.ToList();
            fti.DropPoint = DropPoint;
            fti.IsOnlyForUIUpdate = IsOnlyForUIUpdate;
            fti.AddItemByForce = AddItemByForce;

            var contents = JsonDataSerializer.Serialize(fti);

            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(path);            
            // CreateFileAsync without a collision option fails if the file already exists, so
            // saving the same message twice to one folder throws.
            StorageFile file = await folder.CreateFileAsync($"FileTransfer_{ID.ToString()}.txt");
            using (var outFS = await file.OpenAsync(FileAccessMode.ReadWrite))
            {
                // Encoding.UTF8.GetBytes adds no byte order mark, so the file holds the bare UTF-8
                // JSON.
                byte[] contentsByteArray = Encoding.UTF8.GetBytes(contents);

                await outFS.WriteAsync(contentsByteArray.AsBuffer());
                await outFS.FlushAsync();
            }
        }
    }
}
