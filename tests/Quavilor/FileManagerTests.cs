using System;
using System.IO;
using Quavilor.Storage;
using Xunit;

namespace Quavilor.Tests.Quavilor
{
    public class FileManagerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so names like b.txt never collide between tests;
        /// Dispose deletes it with its contents.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "quavilor-filemanager-" + Guid.NewGuid().ToString("N"));

        public FileManagerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string Write(string name, string content)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void GetFilePathWithoutDuplication_NumbersTakenNamesFromTheOriginalName()
        {
            string free = Path.Combine(_folder, "free.txt");
            Assert.Equal(free, FileManager.GetFilePathWithoutDuplication(free));

            string taken = Write("b.txt", "x");
            Write("b (1).txt", "x");
            // Numbering starts from the original name: with b.txt and b (1).txt taken, the first
            // free name is b (2).txt.
            Assert.Equal(Path.Combine(_folder, "b (2).txt"), FileManager.GetFilePathWithoutDuplication(taken));
        }

        [Fact]
        public void GetFilePathWithoutDuplication_ReusesAnEmptyNumberedFileWhenAskedToRemoveIt()
        {
            string taken = Write("c.txt", "x");
            string empty = Write("c (1).txt", "");

            // When removal is asked for, an empty numbered file counts as free: it is deleted and
            // its path returned, and the non-empty original stays.
            Assert.Equal(empty, FileManager.GetFilePathWithoutDuplication(taken, true));
            Assert.False(File.Exists(empty));
            Assert.True(File.Exists(taken));
        }

        [Fact]
        public void GetFolderPathOfFile_GivesTheFolderOfAnExistingFileOnly()
        {
            string file = Write("d.txt", "x");

            // The folder comes back with a trailing separator, and a path with no file on disk
            // gives an empty string.
            Assert.Equal(_folder + Path.DirectorySeparatorChar, FileManager.GetFolderPathOfFile(file));
            Assert.Equal(string.Empty, FileManager.GetFolderPathOfFile(Path.Combine(_folder, "missing.txt")));
        }

        [Fact]
        public void ExtensionRules_TakeTheLastExtensionWithoutItsDot_AndAllowOnlyLettersAndDigits()
        {
            Assert.Equal("gz", FileManager.GetExtensionWithoutDot(Path.Combine(_folder, "a.tar.gz")));
            Assert.Equal(string.Empty, FileManager.GetExtensionWithoutDot("noextension"));

            Assert.True(FileManager.IsValidExtension("mp4"));
            Assert.False(FileManager.IsValidExtension(".mp4"));
        }
    }
}
