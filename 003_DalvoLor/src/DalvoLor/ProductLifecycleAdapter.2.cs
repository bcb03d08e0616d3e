using System.Collections.Generic;

namespace DalvoLor
{
    public interface ICorelDrawInstallTargetProvider
    {
        IReadOnlyList<CorelDrawInstallTarget> Discover();

        bool IsSafeAddonDirectory(string path);

        void Stop(CorelDrawInstallTarget target);
    }

    public interface IProductLifecycleAdapter
    {
        string Id { get; }

        ProductLifecycleInstallSession Install(
            SoftwareProduct product,
            string versionDirectory,
            PlatformProductState previousState,
            IReadOnlyDictionary<string, string> options
        );

        void Uninstall(SoftwareProduct product, PlatformProductState state);
    }

    public enum PlatformInstallationIntentKind
    {
        Fresh = 0,
        Update = 1,
        Repair = 2,
        LegacyMigration = 3,
        RepairRequired = 4,
    }

    public static class ProductLifecycleAdapterIds
    {
        public const string None = "none";
        public const string CorelDrawAddonV1 = "coreldraw-addon-v1";
    }
}
