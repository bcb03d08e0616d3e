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

        /// <summary>Returns null when the move from the installed state is allowed, else the reason.</summary>
        string ValidateTransition(SoftwareProduct product, PlatformProductState installed);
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
