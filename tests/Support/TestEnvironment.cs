using System;
using System.IO;
using Xunit;

// The program's objects are singletons (ChildService, CompanionDeviceService, the AppService channel, the
// settings): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Quavilor.Tests.Support
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// The app's data (LocalFolder, LocalSettings, the logs) goes to a new temp folder for the whole run,
        /// never to the user's own folder. So does Mono's machine registry (Registry.LocalMachine, kept in
        /// /etc/mono/registry unless MONO_REGISTRY_PATH names another), so that tests that set machine keys (a
        /// driver's uninstall entry) never touch the machine's.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("QUAVILOR_APPDATA", NewFolder("quavilor-tests-"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder("quavilor-tests-registry-"));
        }

        private static string NewFolder(string prefix)
        {
            string folder = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
