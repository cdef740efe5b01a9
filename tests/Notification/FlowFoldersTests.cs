using System;
using System.IO;
using System.Threading.Tasks;
using Quavilor.ValnoRia.Notification.Configuration;
using Windows.Storage;
using Xunit;

namespace Quavilor.Tests.Notification
{
    public class FlowFoldersTests
    {
        private const string PicturesVariable = "XDG_PICTURES_DIR";

        [Fact]
        public async Task IncomingFolder_IsTheChosenFolderOfItsSetting_ElseTheDefaultFolderInPictures()
        {
            // The settings and the environment variable are saved here and put back in finally,
            // since the test changes them for the whole process.
            string folderSetting = FlowFolders.IncomingFolder, tokenSetting = FlowFolders.IncomingFolderToken;
            string pictures = Environment.GetEnvironmentVariable(PicturesVariable);
            // Everything the test makes lives under one root, deleted at the end.
            var root = Path.Combine(ApplicationData.Current.LocalFolder.Path, "flow-folders-test");
            try
            {
                var chosen = Directory.CreateDirectory(Path.Combine(root, "Chosen")).FullName;
                Assert.True(FlowFolders.SetFlowFolder(await StorageFolder.GetFolderFromPathAsync(chosen)));
                // The folder of the setting's token wins over a path setting that no longer matches it.
                FlowFolders.IncomingFolder = Path.Combine(root, "Moved");
                Assert.Equal(chosen, await FlowFolders.GetFlowFolderPath());
                Assert.Equal(chosen, FlowFolders.IncomingFolder);

                // Without a setting: "Quavilor Flow" in the pictures library, made and kept in the setting.
                FlowFolders.IncomingFolderToken = null;
                // The pictures library is read from this variable, so pointing it at the root
                // keeps the default folder inside the test's folder.
                Environment.SetEnvironmentVariable(PicturesVariable, Path.Combine(root, "Pictures"));
                var expected = Path.Combine(root, "Pictures", "Quavilor Flow");
                Assert.Equal(expected, await FlowFolders.GetFlowFolderPath());
                Assert.True(Directory.Exists(expected));
                // The made folder's token is kept in the setting.
                Assert.NotEqual(string.Empty, FlowFolders.IncomingFolderToken);
            }
            finally
            {
                Environment.SetEnvironmentVariable(PicturesVariable, pictures);
                FlowFolders.IncomingFolder = folderSetting;
                FlowFolders.IncomingFolderToken = tokenSetting;
                Directory.Delete(root, true);
            }
        }
    }
}
