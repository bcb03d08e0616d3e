using System;

namespace DalvoLor
{
    public static class CatalogProductPolicy
    {
        /// <summary>
        ///     Keeps an already-installed product visible; otherwise requires that
        ///     a compatible route exists and the catalog entry is marked ready.
        /// </summary>
        public static bool ShouldDisplay(SoftwareProduct product, ProductInstallState installState, bool hasCompatibleRoute)
        {
            // Both arguments are required; a null throws rather than hiding the product.
            if (product == null) { throw new ArgumentNullException("product"); }
            if (installState == null) { throw new ArgumentNullException("installState"); }
            // An installed product stays visible even without a compatible route or a ready
            // status, so it can still be managed.
            return installState.IsInstalled || (
                hasCompatibleRoute &&
                string.Equals(product.Status, "ready", StringComparison.OrdinalIgnoreCase));
        }
    }
}
