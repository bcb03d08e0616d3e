using System;

namespace DalvoLor;

/// <summary>
/// One entry of the built-in system component catalog: the installer it is fetched from and the
/// size and SHA-256 that installer must have.
/// </summary>
public sealed class SystemPrerequisiteDefinition
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DefaultMinimumVersion { get; set; } = "";
    public string InstallUri { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Such a component is never downloaded; its installer must first be imported into the cache.
    /// </summary>
    public bool ManualImportOnly { get; set; }
}

/// <summary>
/// A system component a product route needs; a blank minimum means the catalog default.
/// </summary>
public sealed class SystemPrerequisiteRequirement
{
    public SystemPrerequisiteRequirement() { }

    public SystemPrerequisiteRequirement(string id, string minimumVersion)
    {
        Id = id;
        MinimumVersion = minimumVersion;
    }

    public string Id { get; set; } = "";
    public string MinimumVersion { get; set; } = "";
}

public static class SystemPrerequisiteIds
{
    public const string WebView2Win7X64 = "webview2-win7-109-x64";
    public const string WebView2Win7X86 = "webview2-win7-109-x86";

    public static bool IsWebView2Win7(string id) =>
        string.Equals(id, WebView2Win7X64, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(id, WebView2Win7X86, StringComparison.OrdinalIgnoreCase);
}
