using System;
using System.IO;

namespace Quavilor.Tests.Devices
{
    /// <summary>
    /// Mono keeps the machine's registry (Registry.LocalMachine) in a folder, /etc/mono/registry unless
    /// MONO_REGISTRY_PATH names another: the test run uses a new temp folder of its own, so that tests that set
    /// machine keys (a driver's uninstall entry) never touch the machine's.
    /// </summary>
    internal static class MachineRegistry
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            string folder = Path.Combine(Path.GetTempPath(), "quavilor-tests-registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
        }
    }
}
