using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Windows.Storage;


namespace Quavilor.Storage
{
    /// <summary>
    /// Static helpers. Most of them catch every exception, log it and return a fallback value
    /// (false, 0 or null) instead of throwing.
    /// </summary>
    public class FileManager
    {
        #region Helpers

        /// <summary>
        /// 로직을 통하여 중벅되지 않는 path를 리턴한다.
        /// </summary>
        /// <param name="fullPath">파일의 전체 경로</param>
        /// <param name="removeIfZeroByte">0바이트 파일이 존재하면 제거할지 여부</param>
        /// <returns></returns>
        public static string GetFilePathWithoutDuplication(string fullPath, bool removeIfZeroByte = false)
        {
            // Relative paths are resolved against the current working directory, so the existence
            // checks and the folder split below work on one absolute path.
            if (!Path.IsPathRooted(fullPath)) { fullPath = Path.GetFullPath(fullPath); }   // 만약 경로에 상대경로가 포함되어있다면 절대경로로 변환
            if (File.Exists(fullPath))
            {
                string fileName = Path.GetFileName(fullPath);
                // folderPath keeps the trailing separator: "C:\a\b.txt" gives "C:\a\".
                string folderPath = fullPath.Substring(0, fullPath.Length - fileName.Length);

                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fullPath);
                string extension = Path.GetExtension(fullPath);

                int iteration = 1;
                do
                {
                    // Numbering starts at 1 and counts up until a free name is found: "b.txt"
                    // becomes "b (1).txt", then "b (2).txt". The suffix is always built from the
                    // original name, so the result is never "b (1) (2).txt".
                    fullPath = Path.Combine(folderPath, string.Format("{0} ({1}){2}", fileNameWithoutExtension, iteration++, extension));


                    // An empty file at a numbered candidate is deleted before the existence check,
                    // so its name can be reused. The path that was passed in is only numbered,
                    // never removed.
                    if (removeIfZeroByte)
                    {
                        RemoveZeroByteFile(fullPath);
                    }
                } while (File.Exists(fullPath));
            }

            return fullPath;
        }

        /// <summary>
        /// 파일 경로로 부터 폴더경로를 리턴한다.
        /// </summary>
        /// <param name="fullPath">파일의 전체 경로</param>
        /// <returns></returns>
        public static string GetFolderPathOfFile(string fullPath)
        {
            // Returns an empty string when the file does not exist, even if its folder does.
            string folderPath = string.Empty;
            if (File.Exists(fullPath))
            {
                string fileName = Path.GetFileName(fullPath);
                folderPath = fullPath.Substring(0, fullPath.Length - fileName.Length);
            }

            return folderPath;
        }


        /// <summary>
        /// 파일을 제거한다.
        /// </summary>
        /// <param name="fullPath">파일의 전체 경로</param>
        public static void RemoveFile(string fullPath)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
            }
            catch (Exception ex)
            {
                // Both branches only log, so RemoveFile does not rethrow a failed delete.
                if (ex is IOException)
                {
                    LogManager.Instance.Write("IOException : " + ex.Message);
                }
                else
                {
                    LogManager.Instance.Write("Exception : " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Check file exist
        /// </summary>
        /// <param name="fullPath">Full path of the file.(include filename)</param>
        /// <returns></returns>
        public static bool IsFileExist(string fullPath)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Check folder exsit
        /// </summary>
        /// <param name="fullPath">Full path of the folder</param>
        /// <returns></returns>
        public static bool IsFolderExist(string fullPath)
        {
            try
            {
                if (Directory.Exists(fullPath))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Copy source file to target file
        /// </summary>
        /// <param name="sourceFilePath">Full path of the source file</param>
        /// <param name="destFilePath">Full path of the destination file</param>
        /// <returns></returns>
        public static bool CopyFile(string sourceFilePath, string destFilePath)
        {
            try
            {
                if (IsFileExist(sourceFilePath))
                {
                    // File.Copy without overwrite throws when destFilePath already exists. That
                    // exception is caught and reported as false.
                    System.IO.File.Copy(sourceFilePath, destFilePath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Get all files that contain unique word
        /// </summary>
        /// <param name="folderPath">Full path of the folder</param>
        /// <param name="keyword">Keyword of the file you want to find</param>
        /// <returns></returns>
        public static List<string> GetFilesContainKeyword(string folderPath, string keyword)
        {
            try
            {
                List<string> result = new List<string>();
                // Directory.GetFiles lists the top level only. The keyword is matched
                // case-sensitively anywhere in the full path, including the folder part.
                var query = Directory.GetFiles(folderPath).ToList().Where(x => x.Contains(keyword));
                // Returns null, not an empty list, when nothing matches or the folder cannot be
                // read.
                if (query != null)
                {
                    if (query.Count() > 0)
                        return query.ToList();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns file size
        /// </summary>
        /// <param name="fullPath">Full path of the file.(include filename)</param>
        /// <returns></returns>
        public static long GetFileSize(string fullPath)
        {
            try
            {
                // Returns 0 for an empty file and also when the length cannot be read, because
                // FileInfo.Length throws for a missing file.
                System.IO.FileInfo info = new System.IO.FileInfo(fullPath);
                if (info != null)
                {
                    return info.Length;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Remove zero byte file
        /// </summary>
        /// <param name="fullPath">Full path of the file.(include filename)</param>
        /// <returns></returns>
        public static bool RemoveZeroByteFile(string fullPath)
        {
            try
            {
                if (IsFileExist(fullPath))
                {
                    if (GetFileSize(fullPath) == 0)
                    {
                        //  Delete it.
                        FileManager.RemoveFile(fullPath);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Get total free space.
        /// </summary>
        /// <returns></returns>
        public async static Task<ulong> GetFreeSpace()
        {
            // Reads the free space of the volume that holds the app's local data folder.
            // ApplicationData.Current needs the process to run with a package identity.
            var results = await Windows.Storage.ApplicationData.Current.LocalFolder.Properties.RetrievePropertiesAsync(new string[] { "System.FreeSpace" });
            ulong freespace = (ulong)results["System.FreeSpace"];
            return freespace;
        }

        /// <summary>
        /// Get free space.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static long GetFreeSpace(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                    return 0;

                // GetPathRoot gives a root like "C:\", the same form as DriveInfo.Name. A UNC path
                // matches no drive and returns 0.
                string targetDrive = Path.GetPathRoot(new FileInfo(filePath).FullName);
                DriveInfo[] drives = DriveInfo.GetDrives();

                foreach (DriveInfo drive in drives)
                {
                    // The comparison is ordinal and ignores letter case, since drive letters are
                    // not case-sensitive.
                    if (string.Equals(drive.Name, targetDrive, StringComparison.OrdinalIgnoreCase))
                        return drive.AvailableFreeSpace;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Check create
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool CanCreate(string path)
        {
            try
            {
                // A missing folder returns false without a probe.
                if (Directory.Exists(path))
                {
                    //  Create random file name
                    Guid guid = Guid.NewGuid();
                    // The GUID name keeps the probe file from clashing with an existing file.
                    string filePath = path + @"\" + guid.ToString() + ".txt";

                    // FileMode.Create throws UnauthorizedAccessException when the folder denies
                    // writing, which gives the false result. The empty block only creates and
                    // closes a zero-byte file.
                    using (FileStream f = new FileStream(filePath, FileMode.Create))
                    {
                    }

                    // 삭제
                    // 만약 권한이 0바이트 파일 기록이 되지 않는 경우에는 삭제가 되지 않는 문제로 인하여 수정
                    // 빈파일이 경우는 제거 처리함.
                    RemoveFile(filePath);

                    // True means the probe file could be created. It does not confirm the probe
                    // was removed, because RemoveFile only logs failures.
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                //  This exception is disposable.
                LogManager.Instance.Write("Can't create files in '" + path + "' ");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Check the string contains only letters or digits.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static bool IsValidExtension(string extension)
        {
            // An empty string gives true, since All over no characters is true. A leading dot
            // gives false.
            return extension.All(Char.IsLetterOrDigit);
        }

        /// <summary>
		/// Extension을 반환한다.	(ex. dll, ini, ...)
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public static string GetExtensionWithoutDot(string filePath)
        {
            // GetExtension returns only the part after the last dot: "a.tar.gz" gives "gz", and a
            // name with no extension gives "".
            return System.IO.Path.GetExtension(filePath).Replace(".", "");
        }

        /// <summary>
        /// 확장자를 제외한 파일 이름을 얻는다.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetFileNameWithoutExtension(string filePath)
        {
            return System.IO.Path.GetFileNameWithoutExtension(filePath);
        }

        #endregion
    }
}
