/*
 * Tracks the incoming folder by its path and its FutureAccessList token, both persisted in
 * LocalSettings. GetFlowFolder resolves the stored token first and falls back to creating a
 * default folder in Documents; SetFlowFolder and SetDefaultFlowFolderData register a folder
 * through AddFutureAccessListItem, which keeps the incoming folder's grant when the list is full.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;

namespace Quavilor.ValnoRia.Notification.Configuration
{

    /// <summary>
    /// Result of a folder lookup: ErrorCode holds the caught exception's HResult on failure and
    /// stays 0 on success.
    /// </summary>
    public class FlowFolderData
    {
        public StorageFolder Folder { get; set; }
        public string Token { get; set; }
        public int ErrorCode { get; set; }
    }

    public class FlowFolders
    {
        /// <summary>
        /// Caches the last path read successfully, so a failing lookup returns the previous value,
        /// or empty if none ever succeeded.
        /// </summary>
        private static string _localFolder = string.Empty;

        /// <summary>
        /// Returns empty instead of null when the setting is unset; the stored value is cast to
        /// string.
        /// </summary>
        public static string IncomingFolder
        {
            get
            {
                if (LocalSettings.GetLocalSettings("IncomingFolder") != null)
                    return (string) LocalSettings.GetLocalSettings("IncomingFolder");
                return string.Empty;
            }
            set { LocalSettings.SetLocalSettings("IncomingFolder", value); }
        }

        public static string IncomingFolderToken
        {
            get
            {
                if (LocalSettings.GetLocalSettings("IncomingFolderToken") != null)
                    return (string) LocalSettings.GetLocalSettings("IncomingFolderToken");
                return string.Empty;
            }
            set { LocalSettings.SetLocalSettings("IncomingFolderToken", value); }
        }

        public static string DropFolder
        {
            get
            {
                if (LocalSettings.GetLocalSettings("DropFolder") != null)
                    return (string) LocalSettings.GetLocalSettings("DropFolder");
                return string.Empty;
            }
            set { LocalSettings.SetLocalSettings("DropFolder", value); }
        }

        public static string LocalFolder
        {
            get
            {
                try
                {
                    _localFolder = ApplicationData.Current.LocalFolder.Path;
                }
                catch (Exception err)
                {
                    LogManager.Instance.Write("Exception: " + err?.ToString(), nameof(LocalFolder));
                }

                return _localFolder;
            }
        }

        /// <summary>
        /// Returns the new token, or empty if anything throws. When the list is at its maximum, one
        /// entry is evicted first.
        /// </summary>
        public static string AddFutureAccessListItem(IStorageItem item)
        {
            var result = "";
            try
            {
                var entryCount = StorageApplicationPermissions.FutureAccessList.Entries.Count;
                var maxItemsAllowed = StorageApplicationPermissions.FutureAccessList.MaximumItemsAllowed;
                // Eviction normally drops the first entry; if that entry is the incoming folder's
                // token, the second entry is dropped instead so the incoming folder stays
                // accessible.
                if (entryCount >= maxItemsAllowed)
                {
                    var oldItem = StorageApplicationPermissions.FutureAccessList.Entries.FirstOrDefault();
                    if (oldItem.Token != IncomingFolderToken)
                        StorageApplicationPermissions.FutureAccessList.Remove(oldItem.Token);
                    else
                    {
                        var item2 = StorageApplicationPermissions.FutureAccessList.Entries[1];
                        StorageApplicationPermissions.FutureAccessList.Remove(item2.Token);
                    }
                }

                result = StorageApplicationPermissions.FutureAccessList.Add(item);
                LogManager.Instance.Write(
                    $@"Entries count : {StorageApplicationPermissions.FutureAccessList.Entries.Count}");
            }
            catch (Exception err)
            {
                LogManager.Instance.Write($@"Exception : {err.Message}", "AddFutureAccessListItem");
            }

            return result;
        }

        //Local User 라이브러리에서 Incoming 폴더 설정
        public static async Task<FlowFolderData> SetDefaultFlowFolderData()
        {
            // On failure Folder and Token stay null and ErrorCode carries the HResult; stored
            // settings are left untouched if the exception comes before they are written.
            var flowFolder = new FlowFolderData();
            try
            {
                var library = await StorageLibrary.GetLibraryAsync(KnownLibraryId.Documents);
                // The folder name depends on the UI culture: zh-CN gets its own name, every other
                // culture gets "Quavilor Flow". OpenIfExists reuses an existing folder on repeat
                // calls.
                var name = CultureInfo.CurrentUICulture.Name.Equals("zh-CN") ? "多屏联动" : "Quavilor Flow";
                var folder = await library.SaveFolder.CreateFolderAsync(name, CreationCollisionOption.OpenIfExists);
                // If registration fails, AddFutureAccessListItem returns empty and that empty
                // token is still persisted, so the next GetFlowFolder skips the token path and
                // rebuilds the default folder.
                var token = AddFutureAccessListItem(folder);

                IncomingFolder = folder.Path;
                IncomingFolderToken = token;

                LogManager.Instance.Write(
                    $@"Folder Path : {IncomingFolder}, Token : {IncomingFolderToken}");
                LogManager.Instance.Write(
                    $@"FutureAccessList Entries Count : {StorageApplicationPermissions.FutureAccessList.Entries.Count}");

                flowFolder.Folder = folder;
                flowFolder.Token = token;
            }
            catch (Exception err)
            {
                // HResult is logged as eight hex digits, e.g. -1 prints as 0xffffffff.
                flowFolder.ErrorCode = err.HResult;
                LogManager.Instance.Write(
                    $@"Exception: {err.Message}({string.Format("0x{0:x8}", flowFolder.ErrorCode)})");
                LogManager.Instance.Write(err.StackTrace, "SetDefaultFlowFolderData");
            }
            return flowFolder;
        }

        /// <summary>
        /// Returns false only when an exception escapes here; a registration failure inside
        /// AddFutureAccessListItem is swallowed there, so true can come back with an empty token
        /// stored.
        /// </summary>
        public static bool SetFlowFolder(StorageFolder folder)
        {
            try
            {
                var token = AddFutureAccessListItem(folder);

                IncomingFolder = folder.Path;
                IncomingFolderToken = token;

                LogManager.Instance.Write(
                    $@"Folder Path : {IncomingFolder}, Token : {IncomingFolderToken}");
                LogManager.Instance.Write(
                    $@"FutureAccessList Entries Count : {StorageApplicationPermissions.FutureAccessList.Entries.Count}");

                return true;
            }
            catch (Exception err)
            {
                LogManager.Instance.Write($"Exception: {err.Message}");
                LogManager.Instance.Write(err.StackTrace, "SetFlowFolder");
            }

            return false;
        }

        /// <summary>
        /// Two stages: resolve the stored token, and if it is empty, unresolvable or throws, fall
        /// through to SetDefaultFlowFolderData. The first stage returns early on success, so the
        /// fallback runs only when it did not.
        /// </summary>
        public static async Task<FlowFolderData> GetFlowFolder()
        {
            var incomingFolderData = new FlowFolderData();
            try
            {
                if (!string.IsNullOrEmpty(IncomingFolderToken))
                {
                    var currentFlowFolder = await GetStorageFolderAsyncByToken(IncomingFolderToken);
                    if (currentFlowFolder != null)
                    {
                        incomingFolderData.Folder = currentFlowFolder;
                        incomingFolderData.Token = IncomingFolderToken;

                        // The token follows the folder even after it is moved or renamed, so the
                        // stored path is resynced to where the folder now is.
                        if (incomingFolderData.Folder.Path != IncomingFolder)
                        {
                            IncomingFolder = incomingFolderData.Folder.Path;
                            LogManager.Instance.Write(
                                $@"Changed - Folder Path : {IncomingFolder}, Token : {IncomingFolderToken}");
                        }

                        return incomingFolderData;
                    }

                    LogManager.Instance.Write("CurrentFlowFolder is null");
                }
                else
                {
                    LogManager.Instance.Write("CurrentFlowFolderToken is not exist");
                }
            }
            catch (Exception err)
            {
                LogManager.Instance.Write($@"Exception: {err.Message})");
                LogManager.Instance.Write(err.StackTrace, "GetFlowFolder");
            }

            try
            {
                // The fallback registers a new token and overwrites the stored one; its ErrorCode
                // is copied only on failure, leaving Folder and Token null.
                var flowFolderResult = await SetDefaultFlowFolderData();
                if (flowFolderResult.ErrorCode == 0)
                {
                    incomingFolderData.Folder = flowFolderResult.Folder;
                    incomingFolderData.Token = flowFolderResult.Token;

                    if (incomingFolderData.Folder.Path != IncomingFolder)
                    {
                        IncomingFolder = incomingFolderData.Folder.Path;
                        LogManager.Instance.Write(
                            $@"Changed - Folder Path : {flowFolderResult.Folder.Path}, Token : {flowFolderResult.Token}");
                    }
                }
                else
                    incomingFolderData.ErrorCode = flowFolderResult.ErrorCode;
            }
            catch (Exception err)
            {
                LogManager.Instance.Write($@"Exception 2: {err.Message})");
                LogManager.Instance.Write(err.StackTrace, "GetFlowFolder");
            }

            return incomingFolderData;
        }

        /// <summary>
        /// Calls GetFlowFolder for its side effect of refreshing IncomingFolder; if both stages
        /// fail, the previously stored path, possibly empty, is returned.
        /// </summary>
        public static async Task<string> GetFlowFolderPath()
        {
            await GetFlowFolder();
            return IncomingFolder;
        }

        /// <summary>
        /// Any exception, such as a token no longer in the list, is logged and turned into null.
        /// </summary>
        public static async Task<StorageFolder> GetStorageFolderAsyncByToken(string token)
        {
            try
            {
                return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token);
            }
            catch (Exception err)
            {
                LogManager.Instance.Write($@"Exception : {err.Message}", "GetStorageFolderAsyncByToken");
            }

            return null;
        }

        public static async Task<IStorageItem> GetStorageItemAsyncByToken(string token)
        {
            try
            {
                return await StorageApplicationPermissions.FutureAccessList.GetItemAsync(token);
            }
            catch (Exception err)
            {
                LogManager.Instance.Write($@"Exception : {err.Message}", "GetStorageItemAsyncByToken");
            }

            return null;
        }

        /// <summary>
        /// Returns false both when the token is absent and when the check throws.
        /// </summary>
        public static bool IsExistToken(string token)
        {
            try
            {
                return StorageApplicationPermissions.FutureAccessList.ContainsItem(token);
            }
            catch (Exception err)
            {
                LogManager.Instance.Write($@"Exception : {err.Message}", "IsExistToken");
            }

            return false;
        }

        /// <summary>
        /// Compares only the file's immediate directory with an ordinal string match, so
        /// "&lt;local&gt;\a.txt" is true while "&lt;local&gt;\sub\a.txt" or a path differing in
        /// case is false.
        /// </summary>
        public static bool IsFlowLocalFolder(string filePath)
        {
            return Path.GetDirectoryName(filePath) == LocalFolder;
        }
    }
}
