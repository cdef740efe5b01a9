/*
 * Keeps the incoming-files folder path and its FutureAccessList token in local settings and
 * resolves them back to a StorageFolder. GetFlowFolder first tries the stored token, updating the
 * saved path if the folder has moved. If that fails, it creates or opens a "Quavilor Flow" folder
 * under the Pictures save folder through SetDefaultFlowFolderData. Both registration paths go
 * through AddFutureAccessListItem, which frees a slot when the access list is full without
 * evicting the current incoming token. Most failures are logged and returned as an empty string,
 * null, false or an ErrorCode instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Foundation;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace Quavilor.ValnoRia.Notification.Configuration
{
    public class FlowFolders
    {
        /// <summary>
        /// IncomingFolder
        /// </summary>
        public static string IncomingFolder
        {
            // An unset setting reads as an empty string; the stored value is cast to string, so a
            // non-string value would throw here.
            get
            {
                if (LocalSettings.GetLocalSettings("IncomingFolder") != null)
                    return (string)LocalSettings.GetLocalSettings("IncomingFolder");
                else
                    return string.Empty;
            }
            set
            {
                LocalSettings.SetLocalSettings("IncomingFolder", value);
            }
        }

        /// <summary>
        /// IncomingFolderToken
        /// </summary>
        public static string IncomingFolderToken
        {
            // An empty token means no folder is registered; GetFlowFolder then goes straight to
            // the default folder.
            get
            {
                if (LocalSettings.GetLocalSettings("IncomingFolderToken") != null)
                    return (string)LocalSettings.GetLocalSettings("IncomingFolderToken");
                else
                    return string.Empty;
            }
            set
            {
                LocalSettings.SetLocalSettings("IncomingFolderToken", value);
            }
        }

        /// <summary>
        /// DropFolder
        /// </summary>
        public static string DropFolder
        {
            // Same pattern as IncomingFolder: an empty string when the setting has never been
            // written.
            get
            {
                if (LocalSettings.GetLocalSettings("DropFolder") != null)
                    return (string)LocalSettings.GetLocalSettings("DropFolder");
                else
                    return string.Empty;
            }
            set
            {
                LocalSettings.SetLocalSettings("DropFolder", value);
            }
        }

        /// <summary>
        /// LocalFolder
        /// </summary>
        static string _localFolder = string.Empty;
        public static string LocalFolder
        {
            get
            {
                try
                {
                    // The path is re-read on every get; if this throws, the last successfully read
                    // path is returned, or an empty string if none was ever read.
                    _localFolder = ApplicationData.Current.LocalFolder.Path;
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Exception: " + ex, "LocalFolder");
                }

                return _localFolder;
            }
        }

        /// <summary>
        /// 폴더가 갯수를 초과했는지 확인하고 수행
        /// </summary>
        public static string AddFutureAccessListItem(IStorageItem item)
        {
            // Stays empty if anything below throws, and callers store that empty string as the
            // token.
            string incomingFolderToken = "";
            try
            {
                int futureAccessListEntryCount = StorageApplicationPermissions.FutureAccessList.Entries.Count;
                uint futureAccessMaximumItemsAllowed = StorageApplicationPermissions.FutureAccessList.MaximumItemsAllowed;

                // At capacity, one entry is removed before adding so Add has room; for example,
                // with MaximumItemsAllowed 1000 and 1000 entries, one entry goes and the count
                // returns to 1000 after Add.
                if (futureAccessListEntryCount >= futureAccessMaximumItemsAllowed)
                {
                    AccessListEntry accessListEntry = StorageApplicationPermissions.FutureAccessList.Entries.FirstOrDefault();
                    // The first listed entry is evicted unless it holds the current incoming
                    // folder token, which must stay valid for GetFlowFolder.
                    if (accessListEntry.Token != IncomingFolderToken)
                    {
                        StorageApplicationPermissions.FutureAccessList.Remove(accessListEntry.Token);
                    }
                    else
                    {
                        // When the first entry is the incoming token, the second entry is evicted
                        // instead, which needs at least two entries in the list.
                        accessListEntry = StorageApplicationPermissions.FutureAccessList.Entries[1];
                        StorageApplicationPermissions.FutureAccessList.Remove(accessListEntry.Token);
                    }
                }

                // Add returns a new token for the item; callers save it as IncomingFolderToken.
                incomingFolderToken = StorageApplicationPermissions.FutureAccessList.Add(item);

                LogManager.Instance.Write(string.Format("Entries count : {0}", StorageApplicationPermissions.FutureAccessList.Entries.Count),
                        "AddFutureAccessListItem");
            }
            catch (Exception e)
            {
                // Only the message is logged, and the method returns an empty token instead of
                // throwing.
                LogManager.Instance.Write("Exception : " + e.Message,
                                        "AddFutureAccessListItem");
            }

            return incomingFolderToken;
        }

        /// <summary>
        /// 메세지 경로 셋업
        /// </summary>
        public async static Task<FlowFolderData> SetDefaultFlowFolderData()
        {
            // GetFlowFolder treats ErrorCode 0 as success, so a failure here is reported only
            // through the HResult set in the catch.
            FlowFolderData folderData = new FlowFolderData();

            try
            {
                StorageLibrary picturesLibrary = (await StorageLibrary.GetLibraryAsync(KnownLibraryId.Pictures));
                // OpenIfExists reuses an existing folder of that name, so repeated calls do not
                // create numbered copies.
                StorageFolder folder = await picturesLibrary.SaveFolder.CreateFolderAsync("Quavilor Flow", CreationCollisionOption.OpenIfExists);

                string incomingFolderToken = AddFutureAccessListItem(folder);
                IncomingFolder = folder.Path;
                // The token is saved even if it is empty after a failed add, which makes the next
                // GetFlowFolder fall back to this default again.
                IncomingFolderToken = incomingFolderToken;

                LogManager.Instance.Write("Folder Path : " + IncomingFolder + ", Token : " + IncomingFolderToken,
                    "SetDefaultFlowFolderData");
                LogManager.Instance.Write(string.Format("FutureAccessList Entries Count : {0}", StorageApplicationPermissions.FutureAccessList.Entries.Count),
                        "SetDefaultFlowFolderData");

                folderData.Folder = folder;
                folderData.Token = incomingFolderToken;
            }
            catch (Exception ex)
            {
                // Folder and Token stay unset on failure; the HResult is logged as eight hex
                // digits.
                folderData.ErrorCode = ex.HResult;

                LogManager.Instance.Write("Exception: " + ex.Message + "(" + string.Format("0x{0:x8}", folderData.ErrorCode) + ")",
                    "SetDefaultFlowFolderData");
                LogManager.Instance.Write(ex.StackTrace, "SetDefaultFlowFolderData");
            }

            return folderData;
        }

        /// <summary>
        /// Registers a caller-chosen folder the same way as the default one. It still returns true
        /// when the add failed, because AddFutureAccessListItem handles its own errors and returns
        /// an empty token. A null folder ends in false once folder.Path throws.
        /// </summary>
        public static bool SetFlowFolder(StorageFolder folder)
        {
            try
            {
                string incomingFolderToken = AddFutureAccessListItem(folder);
                IncomingFolder = folder.Path;
                IncomingFolderToken = incomingFolderToken;

                LogManager.Instance.Write("Folder Path : " + IncomingFolder + ", Token : " + IncomingFolderToken,
                    "SetFlowFolder");
                LogManager.Instance.Write(string.Format("FutureAccessList Entries Count : {0}", StorageApplicationPermissions.FutureAccessList.Entries.Count),
                        "SetFlowFolder");

                return true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception: " + ex.Message, "SetFlowFolder");
                LogManager.Instance.Write(ex.StackTrace, "SetFlowFolder");
            }

            return false;
        }

        /// <summary>
        /// 메세지 경로 토큰 가져오기 (혹시 이동했을 경우 확인!!!)
        /// </summary>
        public static async Task<FlowFolderData> GetFlowFolder()
        {
            FlowFolderData incomingFolderData = new FlowFolderData();

            try
            {
                // An empty or missing token skips the lookup and goes to the default-folder
                // fallback below.
                if (!string.IsNullOrEmpty(IncomingFolderToken))
                {
                    StorageFolder folder = await GetStorageFolderAsyncByToken(IncomingFolderToken);
                    if (folder != null)
                    {
                        incomingFolderData.Folder = folder;
                        incomingFolderData.Token = IncomingFolderToken;

                        // The token still resolves after the folder is moved or renamed, so only
                        // the saved path needs updating.
                        if (incomingFolderData.Folder.Path != IncomingFolder)
                        {
                            IncomingFolder = incomingFolderData.Folder.Path;
                            LogManager.Instance.Write("Changed - Folder Path : " + IncomingFolder + ", Token : " + IncomingFolderToken,
                                "GetFlowFolder");
                        }

                        // This is the only early return; a null folder, a missing token or an
                        // exception all fall through to the default folder.
                        return incomingFolderData;
                    }
                    else
                        LogManager.Instance.Write("CurrentFlowFolder is null", "GetFlowFolder");
                }
                else
                    LogManager.Instance.Write("CurrentFlowFolderToken is not exist", "GetFlowFolder");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception: " + ex.Message + ")", "GetFlowFolder");
                LogManager.Instance.Write(ex.StackTrace, "GetFlowFolder");
            }

            try
            {
                // Fallback: open or create the default folder, which also stores its new token.
                FlowFolderData flowFolderData = await SetDefaultFlowFolderData();
                if (flowFolderData.ErrorCode == 0)
                {
                    incomingFolderData.Folder = flowFolderData.Folder;
                    incomingFolderData.Token = flowFolderData.Token;

                    // SetDefaultFlowFolderData has already saved the path, so this branch normally
                    // finds it equal and only logs on a mismatch.
                    if (incomingFolderData.Folder.Path != IncomingFolder)
                    {
                        IncomingFolder = incomingFolderData.Folder.Path;
                        LogManager.Instance.Write("Changed - Folder Path : " + flowFolderData.Folder.Path + ", Token : " + flowFolderData.Token,
                            "GetFlowFolder");
                    }
                }
                else
                {
                    // On failure the result has no Folder or Token, and the caller can only detect
                    // it through a nonzero ErrorCode.
                    incomingFolderData.ErrorCode = flowFolderData.ErrorCode;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception 2: " + ex.Message + ")", "GetFlowFolder");
                LogManager.Instance.Write(ex.StackTrace, "GetFlowFolder");
            }

            return incomingFolderData;
        }

        /// <summary>
        /// GetFlowFolder is called only for its side effect of refreshing IncomingFolder; if both
        /// lookups fail, the returned path may be stale or empty.
        /// </summary>
        public static async Task<string> GetFlowFolderPath()
        {
            await GetFlowFolder();
            return IncomingFolder;
        }

        /// <summary>
        /// 토큰에 해당하는 StorageFolder 가져오기
        /// </summary>
        public async static Task<StorageFolder> GetStorageFolderAsyncByToken(string token)
        {
            // Returns null instead of throwing when the token cannot be resolved, for example when
            // it is not in the list or the folder can no longer be reached.
            try
            {
                StorageFolder storageFolder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token);
                return storageFolder;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message,
                    "GetStorageFolderAsyncByToken");
            }
            return null;
        }

        /// <summary>
        /// 토큰에 해당하는 GetStorageItem 가져오기
        /// </summary>
        public async static Task<IStorageItem> GetStorageItemAsyncByToken(string token)
        {
            // Same as the folder lookup, but the result may be a file or a folder; it is null on
            // any failure.
            try
            {
                IStorageItem storageItem = await StorageApplicationPermissions.FutureAccessList.GetItemAsync(token);
                return storageItem;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message,
                    "GetStorageItemAsyncByToken");
            }
            return null;
        }

        /// <summary>
        /// 토큰이 있는지 체크
        /// </summary>
        public static bool IsExistToken(string token)
        {
            try
            {
                // Any exception also ends in false, so false does not tell a missing token apart
                // from a failed check.
                return StorageApplicationPermissions.FutureAccessList.ContainsItem(token);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message,
                    "IsExistToken");
            }
            return false;
        }
    }
}
