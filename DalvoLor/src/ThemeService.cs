/*
 * Holds the appearance mode loaded from a JSON settings file and writes the matching palette
 * colors into a ResourceDictionary. Set stores a new mode atomically through a temporary file. In
 * System mode, Windows' app theme setting picks Dark or Blue. The constructor subscribes to
 * UserPreferenceChanged and Dispose unsubscribes, so a system theme change is applied to the main
 * window while the mode is System.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;

namespace DalvoLor;

internal sealed class ThemeService : IDisposable
{
    private readonly JavaScriptSerializer json = new();
    internal ThemeService() { mode = Load(); Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged; }
    internal void Apply(ResourceDictionary resources)
    {
        // System resolves only to Dark or Blue, never to Orange.
        var palette = Palette.For(mode == AppearanceMode.System ? (SystemUsesDarkTheme() ? AppearanceMode.Dark : AppearanceMode.Blue) : mode);
        foreach (var item in palette.Colors) resources[item.Key] = item.Value;
    }
    /// <summary>
    /// The mode changes before Save, so if Save throws, the mode is updated but not applied.
    /// </summary>
    internal void Set(AppearanceMode value, ResourceDictionary resources) { mode = value; Save(value); Apply(resources); }
    private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (mode != AppearanceMode.System) return;
        // The event may arrive off the UI thread, so the update is posted to the dispatcher.
        Application.Current?.Dispatcher.BeginInvoke(() => Apply(Application.Current!.MainWindow!.Resources));
    }
    private AppearanceMode mode;
    internal AppearanceMode Mode => mode;
    private static bool SystemUsesDarkTheme()
    {
        // A missing key or value defaults to 1, meaning light. Any exception also counts as light.
        try { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"); return System.Convert.ToInt32(key?.GetValue("AppsUseLightTheme", 1)) == 0; }
        catch { return false; }
    }
    private AppearanceMode Load()
    {
        // A missing file, an unknown mode name or any read or parse error falls back to Blue.
        // Names are matched case-insensitively.
        try { return !File.Exists(PlatformLocations.AppearanceSettingsPath) ? AppearanceMode.Blue : (Enum.TryParse(json.Deserialize<AppearanceDocument>(File.ReadAllText(PlatformLocations.AppearanceSettingsPath, Encoding.UTF8))?.Mode, true, out AppearanceMode value) ? value : AppearanceMode.Blue); }
        catch { return AppearanceMode.Blue; }
    }
    private void Save(AppearanceMode value)
    {
        var path = PlatformLocations.AppearanceSettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidDataException("外观设置目录无效。"));
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporary, json.Serialize(new AppearanceDocument { Mode = value.ToString() }), new UTF8Encoding(false));
        // Replace is called with ignoreMetadataErrors set to true.
        if (File.Exists(path)) File.Replace(temporary, path, null, true);
        else File.Move(temporary, path);
    }
    public void Dispose() => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
    private sealed class AppearanceDocument { public string Mode { get; set; } = "Blue"; }
    private sealed class Palette
    {
        internal Dictionary<string, Color> Colors { get; } = new();
        internal static Palette For(AppearanceMode mode)
        {
            // Each array holds fourteen hex colors in the same order as names below, so the value
            // at index i belongs to name i.
            var values = mode == AppearanceMode.Dark ? new[] { "#11141A", "#1A1E26", "#222731", "#F4F7FC", "#A8B1C1", "#343B48", "#4B91FF", "#263B5C", "#70A8FF", "#18253A", "#F6B44A", "#3A2B18", "#FF7373", "#3A2226" }
                : mode == AppearanceMode.Orange ? new[] { "#F7F6F4", "#FFFFFF", "#FBFAF8", "#1C2028", "#6B7280", "#E7E3DE", "#FF6846", "#FFF0EA", "#E75535", "#FFF5F1", "#C27611", "#FFF3D8", "#C83B35", "#FFF0EF" }
                : new[] { "#F3F6FA", "#FFFFFF", "#F8FAFD", "#172033", "#667085", "#E2E8F0", "#2878F0", "#E8F2FF", "#1766D8", "#F0F6FF", "#B5680C", "#FFF4DA", "#C83B35", "#FFF0EF" };
            var names = new[] { "CanvasColor", "SurfaceColor", "SurfaceAltColor", "InkColor", "MutedColor", "LineColor", "PrimaryColor", "PrimarySoftColor", "PrimaryHoverColor", "PrimarySubtleColor", "WarningColor", "WarningSoftColor", "DangerColor", "DangerSoftColor" };
            var palette = new Palette();
            for (int index = 0; index < names.Length; index++) palette.Colors[names[index]] = (Color)ColorConverter.ConvertFromString(values[index]);
            return palette;
        }
    }
}
