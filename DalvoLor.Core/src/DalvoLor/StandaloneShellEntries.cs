/*
 * Creates and removes the standalone product's platform registration and its one Start Menu
 * shortcut. Both methods do nothing outside standalone mode and throw when the product key differs
 * from the compiled one.
 */
using System; using System.IO;
namespace DalvoLor {
/// <summary>独立软件只在其自己的 Start Menu 项下显示一个版本。</summary>
public static class StandaloneShellEntries {
 static string Entry { get { return Path.Combine(StandaloneProductContext.HostRoot,"DalvoLor.exe"); } }
 static string Label { get { return StandaloneProductContext.ProductName+"（独立版）"; } }
 /// <summary>
 /// The path depends only on the product name, so every installed version targets the same
 /// shortcut.
 /// </summary>
 static string MenuPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"青禾独立软件",Label+".lnk"); } }
 public static void Register(SoftwareProduct product,PlatformProductState state) {
  if(!StandaloneProductContext.IsEnabled)return;
  if(!StandaloneProductContext.Allows(product.ProductKey))throw new InvalidDataException("软件安装归属不符。");
  ProductRegistrationManager.Register(product,state,Path.Combine(StandaloneProductContext.HostRoot,"DalvoLorMaintenance.exe"));
  var icon=ProductTransactionEngine.ResolveExecutable(state);
  var branded=Path.Combine(StandaloneProductContext.HostRoot,"shortcut-icons","font.ico");
  // The font product uses a bundled icon when present; otherwise the resolved executable supplies
  // the icon.
  if(product.ProductKey=="erp-font-manager"&&File.Exists(branded))icon=branded;
  ProductDesktopShortcutManager.CreateAtPath(MenuPath,Entry,"",icon,false);
 }
 public static void Remove(string productKey) {
  if(!StandaloneProductContext.IsEnabled)return;
  if(!StandaloneProductContext.Allows(productKey))throw new InvalidDataException("软件卸载归属不符。");
  // The shortcut is removed before the registration.
  ProductDesktopShortcutManager.RemoveOwnedAtPath(MenuPath,Entry,"");ProductRegistrationManager.Remove(productKey);
 }
}
}
