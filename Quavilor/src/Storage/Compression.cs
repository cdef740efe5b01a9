using System.IO;
using System.IO.Compression;

namespace Quavilor.Storage
{
    /// <summary>
    /// Zip archives.
    /// </summary>
    public static class Compression
    {
        /// <summary>
        /// Extracts every entry of the zip file under the folder, keeping the entries' folders. An
        /// existing file is replaced only when overwrite is set.
        /// </summary>
        public static void ExtractFile(string zipFilePath, string destinationFolderPath, bool overwrite)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                string root = Path.GetFullPath(destinationFolderPath);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (overwrite || !File.Exists(path))
                    {
                        entry.ExtractToFile(path, overwrite);
                    }
                }
            }
        }
    }
}
