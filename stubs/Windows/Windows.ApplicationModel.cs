// Stand-in for the Windows Runtime namespace Windows.ApplicationModel (the package of the running app).
using System;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    /// <summary>
    /// The app's package: its family name comes from the environment variable QUAVILOR_PACKAGE_FAMILY_NAME (else a
    /// fixed test name); its installed location is the program's base directory.
    /// </summary>
    public sealed class Package
    {
        internal const string FamilyNameVariable = "QUAVILOR_PACKAGE_FAMILY_NAME";
        internal const string DefaultFamilyName = "Quavilor.TestPackage_0000000000000";

        private static readonly Package CurrentPackage = new Package();

        private Package()
        {
        }

        public static Package Current => CurrentPackage;

        public PackageId Id => new PackageId(FamilyName());

        public StorageFolder InstalledLocation => StorageFolder.FromPath(AppDomain.CurrentDomain.BaseDirectory);

        private static string FamilyName()
        {
            var name = Environment.GetEnvironmentVariable(FamilyNameVariable);
            return string.IsNullOrEmpty(name) ? DefaultFamilyName : name;
        }
    }

    public sealed class PackageId
    {
        internal PackageId(string familyName)
        {
            FamilyName = familyName;
        }

        public string FamilyName { get; }
    }
}
