using System;

namespace DalvoLor
{
    public static partial class MandatoryProductUpdateAdmission
    {
        /// <summary>
        /// Returns the product's minimum runnable version when the installed version is below it,
        /// otherwise an empty string. Nothing installed, or no minimum, gives an empty string.
        /// </summary>
        public static string RequiredVersion(SoftwareProduct product, PlatformProductState installed)
        {
            var minimum = product == null ? "" : product.MinimumAllowedVersion ?? "";
            if (String.IsNullOrWhiteSpace(minimum) || installed == null ||
                String.IsNullOrWhiteSpace(installed.Version))
            {
                return "";
            }
            return PlatformUpdatePolicy.CompareVersion(installed.Version, minimum) < 0 ? minimum : "";
        }
    }
}
