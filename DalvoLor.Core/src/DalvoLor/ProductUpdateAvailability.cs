/*
 * Reduces a product and the client's state to one of "unavailable", "busy", "up_to_date" or
 * "update_available". Eligibility is checked before busy, so an ineligible product reports
 * unavailable even while busy.
 */
using System;

namespace DalvoLor {
public static class ProductUpdateAvailability {
  public static string Status(SoftwareProduct product,string clientVersion,bool busy,bool hasRoute,string standaloneProductKey="") {
    bool standaloneCurrent=product!=null&&standaloneProductKey.Length!=0&&string.Equals(product.ProductKey,standaloneProductKey,StringComparison.Ordinal);
    bool localPackage=product!=null&&(product.ProductKey=="photo-layout-tool"||product.ProductKey=="erp-font-manager"||product.ProductKey=="banner-print"||product.ProductKey=="cdr-version-converter");
    // Eligible products are the current standalone key, four fixed local-package keys, or
    // registered standalone applications, and the addon lifecycle adapter is always unavailable.
    if(product==null||(!standaloneCurrent&&!localPackage&&!ProductRegistrationManager.IsStandaloneApplication(product))||string.Equals(product.LifecycleAdapter,"coreldraw-addon-v1",StringComparison.OrdinalIgnoreCase)) return "unavailable";
    if(busy) return "busy";
    // Unparseable versions, a remote version that is not newer, a status other than ready, and a
    // missing route all fold into up_to_date instead of an error.
    Version current,remote;if(!Version.TryParse(clientVersion,out current)||!Version.TryParse(product.Version,out remote)||PlatformUpdatePolicy.CompareVersion(product.Version,clientVersion)<=0||!string.Equals(product.Status,"ready",StringComparison.OrdinalIgnoreCase)||!hasRoute) return "up_to_date";
    return "update_available";
  }
}
}
