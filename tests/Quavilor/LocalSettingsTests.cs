using System;
using System.IO;
using Quavilor.Storage;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Xunit;

namespace Quavilor.Tests.Quavilor
{
    /// <summary>
    /// Kept in the ApplicationData collection so no other test swaps QUAVILOR_APPDATA while this
    /// one runs.
    /// </summary>
    [Collection("ApplicationData")]
    public class LocalSettingsTests
    {
        [Fact]
        public void Settings_AreWrittenToTheSettingsFile_AndAFreshReadGivesThemBackWithTheirType()
        {
            string folder = Path.Combine(Path.GetTempPath(), "quavilor-settings-" + Guid.NewGuid().ToString("N"));
            string other = folder + "-other";
            string before = Environment.GetEnvironmentVariable("QUAVILOR_APPDATA");
            try
            {
                Environment.SetEnvironmentVariable("QUAVILOR_APPDATA", folder);
                // As the settings classes store them.
                ValnoRiaSettings.AuthenticationPortNumber = 8080;
                AuthenticationLocalSettings.LaunchTicks = 5000000000L;
                LocalSettings.SetLocalSettings("Paired", true);
                LocalSettings.SetLocalSettings("Name", "phone");
                LocalSettings.SetLocalSettings("Gone", 1.5);
                // Setting null removes the key, so the later read of Gone gives null.
                LocalSettings.SetLocalSettings("Gone", null);

                Assert.Contains(Directory.GetFiles(folder), f => File.ReadAllText(f).Contains("phone"));

                // Another folder has its own settings; coming back reads the first folder's file anew.
                Environment.SetEnvironmentVariable("QUAVILOR_APPDATA", other);
                // Nothing was written under the other folder, so the key reads as null there.
                Assert.Null(LocalSettings.GetLocalSettings("AuthenticationPortNumber"));
                Environment.SetEnvironmentVariable("QUAVILOR_APPDATA", folder);

                Assert.Equal(8080, ValnoRiaSettings.AuthenticationPortNumber);
                Assert.Equal(5000000000L, AuthenticationLocalSettings.LaunchTicks);
                // Values come back as the type they were stored with, bool and string, not as
                // text.
                Assert.True(Assert.IsType<bool>(LocalSettings.GetLocalSettings("Paired")));
                Assert.Equal("phone", Assert.IsType<string>(LocalSettings.GetLocalSettings("Name")));
                Assert.Null(LocalSettings.GetLocalSettings("Gone"));
            }
            finally
            {
                // The variable is restored before the folders are deleted, so a failed assertion
                // still leaves later tests on the prior path.
                Environment.SetEnvironmentVariable("QUAVILOR_APPDATA", before);
                Directory.Delete(folder, true);
                Directory.Delete(other, true);
            }
        }
    }
}
