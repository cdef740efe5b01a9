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
        /// never to the user's own folder.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            string folder = Path.Combine(Path.GetTempPath(), "quavilor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("QUAVILOR_APPDATA", folder);
        }
    }
}
