/*
 * Static helpers wrap System.IO file and folder calls so that most failures are logged through
 * LogManager and come back as a fallback result (false, 0, null or an empty string) instead of an
 * exception. Several helpers build on one another: RemoveZeroByteFile uses IsFileExist,
 * GetFileSize and RemoveFile, and GetFilePathWithoutDuplication can call RemoveZeroByteFile on
 * each candidate name. No state is kept between calls, so every answer reflects the file system
 * only at the moment of the call.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quavilor.Storage
{
    public class FileManager
    {
        /// <summary>
        /// fullPath를 점검하여 이미 중복된 이름이 파일이 있다면 (1),(2)...와 같이 중복 없이 새로운 이름을 부여
        /// </summary>
        public static string GetFilePathWithoutDuplication(string fullPath, bool removeIfZeroByte = false)
        {
            // Relative paths are resolved against the process's current directory, so the returned
            // path is absolute even when no renaming happens.
            if (!Path.IsPathRooted(fullPath))
            {
                fullPath = Path.GetFullPath(fullPath);
            }

            if (File.Exists(fullPath))
            {
                string filename = Path.GetFileName(fullPath);
                // Cutting the file name off the end keeps the trailing separator, e.g.
                // "C:\docs\report.txt" gives "C:\docs\", and Path.Combine then adds no second
                // separator.
                string folderPath = fullPath.Substring(0, fullPath.Length - filename.Length);
                string fileBody = Path.GetFileNameWithoutExtension(fullPath);
                string extension = Path.GetExtension(fullPath);

                // Candidates are numbered from 1 upward: if "report.txt" and "report (1).txt" both
                // exist, the loop tries "report (1).txt", then returns "report (2).txt".
                int count = 1;
                do
                {
                    fullPath = Path.Combine(folderPath, string.Format("{0} ({1}){2}", fileBody, count++, extension));
                    // A zero-byte file on a candidate name is deleted, which frees that name and
                    // ends the loop there; the original fullPath itself is never checked for zero
                    // size.
                    if (removeIfZeroByte)
                    {
                        RemoveZeroByteFile(fullPath);
                    }
                } while (File.Exists(fullPath));
            }

            return fullPath;
        }

        /// <summary>
        /// fullPath를 점검하여 폴더 경로만 돌려줌
        /// </summary>
        public static string GetFolderPathOfFile(string fullPath)
        {
            // Returns an empty string when the file does not exist, including when fullPath names
            // a folder.
            string folderPath = string.Empty;
            if (File.Exists(fullPath))
            {
                string filename = Path.GetFileName(fullPath);
                folderPath = fullPath.Substring(0, fullPath.Length - filename.Length);
            }
            return folderPath;
        }
        
        /// <summary>
        /// 파일을 FullPath로 지움
        /// </summary>
        public static void RemoveFile(string fullPath)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
            }
            catch(Exception e)
            {
                // An IOException, such as a file in use, is logged under its own label and any
                // other exception generically; in both cases the caller is not told the delete
                // failed.
                if(e is IOException)
                {
                    LogManager.Instance.Write($"IOException : {e.Message}");
                }
                else
                {
                    LogManager.Instance.Write($"Exception : {e.Message}");
                }
            }
        }

        public static bool IsFileExist(string fullPath)
        {
            try
            {
                // File.Exists reports false rather than throwing for bad or inaccessible paths, so
                // false means missing or unreachable.
                return File.Exists(fullPath);
            }
            catch(Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            return false;
        }

        public static bool IsFolderExist(string fullPath)
        {
            try
            {
                return Directory.Exists(fullPath);
            }
            catch(Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// 파일 복사
        /// </summary>
        public static bool CopyFile(string sourceFilePath, string destFilePath)
        {
            try
            {
                if (IsFileExist(sourceFilePath))
                {
                    // Without an overwrite flag File.Copy throws when destFilePath already exists;
                    // that is caught below and reported as false, the same result as a missing
                    // source.
                    File.Copy(sourceFilePath, destFilePath);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// 폴더내에 파일에서 이름으로 검색 (ContainName)
        /// </summary>
        public static List<string> GetFilesContainKeyword(string folderPath, string keyword)
        {
            try
            {
                // The keyword is matched case-sensitively against the full path from
                // Directory.GetFiles, so a keyword that occurs in folderPath matches every file;
                // subfolders are not searched.
                var files = from file in Directory.GetFiles(folderPath).ToList() where file.Contains(keyword) select file;
                if(files != null && files.Count() > 0)
                {
                    return files.ToList();
                }
            }
            catch(Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            // Null, not an empty list, means no match or a failure such as a missing folder, so
            // callers must check for null.
            return null;
        }

        public static long GetFileSize(string fullPath)
        {
            try
            {
                FileInfo fi = new FileInfo(fullPath);
                if (fi != null)
                {
                    // Length throws for a missing file, which is caught and yields 0, so 0 means
                    // empty or missing; RemoveZeroByteFile checks existence first for that reason.
                    return fi.Length;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            return 0;
        }

        /// <summary>
        /// 파일이 0바이트이면 지우도록 함
        /// </summary>
        public static bool RemoveZeroByteFile(string fullPath)
        {
            try
            {
                if (IsFileExist(fullPath) && (GetFileSize(fullPath) == 0))
                {
                    // RemoveFile swallows its own errors, so true means a zero-byte file was found
                    // and a delete was attempted, not that it succeeded.
                    RemoveFile(fullPath);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Gets the amount of free space available for the current volume.
        /// </summary>
        /// <returns>
        /// A <see cref="System.Threading.Tasks.Task"/> that represents the asynchronous operation.
        /// </returns>
        public static async System.Threading.Tasks.Task<UInt64> GetFreeSpace()
        {
            // Reads the System.FreeSpace property of the app's local data folder through the
            // Windows Runtime, so this overload works only where ApplicationData.Current is
            // available, and its errors are not caught.
            var retrieveProperties = await
                Windows.Storage.ApplicationData.Current.LocalFolder.Properties
                    .RetrievePropertiesAsync(new[] { "System.FreeSpace" });

            // The property comes back boxed, and the cast unboxes it to the byte count.
            var freeSpace = (UInt64)retrieveProperties["System.FreeSpace"];

            return freeSpace;
        }

        public static long GetFreeSpace(string filePath)
        {
            try
            {
                // The path is made absolute before taking its root, e.g. "data\x.bin" with current
                // directory "D:\work" gives root "D:\", which equals the Name of drive D.
                string root = Path.GetPathRoot(new FileInfo(filePath).FullName);
                foreach (var drives in DriveInfo.GetDrives())
                {
                    if (drives.Name == root)
                    {
                        return drives.AvailableFreeSpace;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            // 0 comes back both on error and when no drive Name equals the root exactly.
            return 0;
        }

        /// <summary>
        /// 지정된 경로에 폴더나 파일등을 만들 수 있는지 shell을 실행하지 않고 확인
        /// </summary>
        public static bool CanCreate(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Guid guid = Guid.NewGuid();
                    // A GUID name keeps the probe file from colliding with an existing file in the
                    // folder.
                    string filePath = path+"\\"+guid.ToString()+".txt";
                    // The empty using block creates the file and releases its handle at once, so
                    // RemoveFile can delete it next.
                    using (FileStream fs = new FileStream(filePath, FileMode.Create))
                    {
                    }
                    RemoveFile(filePath);
                    return true;
                }
            }
            catch(UnauthorizedAccessException)
            {
                // Access denied while creating the probe file is the expected "no" answer; other
                // failures and a folder that does not exist also give false.
                LogManager.Instance.Write($"Can't create files in '{path}' ");
                return false;
            }
            catch (Exception e)
            {
                LogManager.Instance.Write($"Exception : {e.Message}");
            }
            return false;
        }
    }
}
