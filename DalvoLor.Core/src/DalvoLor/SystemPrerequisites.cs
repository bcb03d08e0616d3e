/*
 * Keeps a fixed table of installable system components and checks whether the machine already has
 * each one. Each entry holds a display name, a default minimum version, a download location, a
 * size and a SHA-256 digest. SystemPrerequisiteDetector.Check validates each requirement against
 * the catalog, resolves its effective minimum (the requirement's trimmed value or the catalog
 * default), then measures the installed version through an ISystemPrerequisiteProbe. The resulting
 * checks carry both versions and a satisfied flag, and FormatMissing turns the unsatisfied ones
 * into a user-facing message. Version strings are compared only when they parse as plain dotted
 * numbers; anything else leaves the requirement unsatisfied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoLor;

/// <summary>
/// InstalledVersion is empty when the probe found nothing. RequiredVersion holds the effective
/// minimum that was actually compared, not necessarily the requirement's raw text.
/// </summary>
public sealed class SystemPrerequisiteCheck
{
    public bool IsSatisfied { get; set; }
    public SystemPrerequisiteRequirement Requirement { get; set; } = new();
    public SystemPrerequisiteDefinition Definition { get; set; } = new();
    public string InstalledVersion { get; set; } = "";
    public string RequiredVersion { get; set; } = "";
}

public static class SystemPrerequisiteCatalog
{
    /// <summary>
    /// Lookup ignores case. The two Win7 entries are built inline with ManualImportOnly set and no
    /// InstallUri. The rest go through Definition, which attaches their size and digest.
    /// </summary>
    private static readonly Dictionary<string, SystemPrerequisiteDefinition> Definitions
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["webview2-win7-109-x64"] = new(){Id="webview2-win7-109-x64",
                DisplayName="Microsoft WebView2 109（Win7 专用）",DefaultMinimumVersion="109.0.1518.78",
                ManualImportOnly=true,
                SizeBytes=150_603_688,Sha256="2B95F46A9CC69D4BE099C9C825CA681DBB7051668FFAE7BBB9F9EDA0476AFAFB"},
            ["webview2-win7-109-x86"] = new(){Id="webview2-win7-109-x86",
                DisplayName="Microsoft WebView2 109（Win7 32 位专用）",DefaultMinimumVersion="109.0.1518.78",
                ManualImportOnly=true,
                SizeBytes=133_220_176,Sha256="1F59D0B1056EBBB2C19A4EE17E8D2B27A91618D38F4403C47ACD37FDB9582794"},
            ["webview2-evergreen"] = Definition("webview2-evergreen","Microsoft Edge WebView2 Runtime","1.0.0.0","https://cdn.example/downloads/prerequisites/MicrosoftEdgeWebView2RuntimeInstallerX64-152.0.4191.53.exe"),
            ["dotnet-framework-4.8"] = Definition("dotnet-framework-4.8","Microsoft .NET Framework 4.8","4.8","https://cdn.example/downloads/prerequisites/NDP48-x86-x64-AllOS-ENU.exe"),
            ["dotnet-desktop-8-x64"] = Definition("dotnet-desktop-8-x64","Microsoft .NET 8 Desktop Runtime (x64)","8.0.0","https://cdn.example/downloads/prerequisites/windowsdesktop-runtime-8.0.26-win-x64.exe"),
            ["dotnet-desktop-10-x64"] = Definition("dotnet-desktop-10-x64","Microsoft .NET 10 Desktop Runtime (x64)","10.0.0","https://cdn.example/downloads/prerequisites/windowsdesktop-runtime-10.0.11-win-x64.exe"),
            ["dotnet-aspnetcore-8-x64"] = Definition("dotnet-aspnetcore-8-x64","Microsoft ASP.NET Core Runtime 8 (x64)","8.0.0","https://cdn.example/downloads/prerequisites/dotnet-aspnetcore-runtime-8.0.26-win-x64.exe"),
            ["vcpp-2015-2022-x64"] = Definition("vcpp-2015-2022-x64","Microsoft Visual C++ 2015-2022 Redistributable (x64)","14.0.0.0","https://cdn.example/downloads/prerequisites/VC_redist.x64-14.44.35211.0.exe"),
        };

    /// <summary>
    /// Null, empty or whitespace ids and ids absent from the table all throw InvalidDataException,
    /// so callers never receive null.
    /// </summary>
    public static SystemPrerequisiteDefinition Get(string id) =>
        string.IsNullOrWhiteSpace(id) || !Definitions.TryGetValue(id, out var result)
            ? throw new InvalidDataException("软件目录引用了未知系统组件：" + id)
            : result;

    public static void Validate(SystemPrerequisiteRequirement requirement)
    {
        // Calling Get first makes an unknown id throw before any version rule is checked.
        var definition = Get(requirement.Id);
        var minimum = string.IsNullOrWhiteSpace(requirement.MinimumVersion)
            ? definition.DefaultMinimumVersion : requirement.MinimumVersion.Trim();
        // The minimum must be a stable dotted version; a value such as "8.0.0-rc" is rejected here
        // rather than later failing every comparison.
        if (!SystemPrerequisiteDetector.TryParseStableVersion(minimum, out _))
            throw new InvalidDataException("系统组件 " + requirement.Id + " 的最低版本无效。");
        // The comparison is ordinal on text, so "109.0.1518.078" is rejected even though it parses
        // to the same number as the built-in minimum.
        if (SystemPrerequisiteIds.IsWebView2Win7(requirement.Id) &&
            !string.Equals(minimum, definition.DefaultMinimumVersion, StringComparison.Ordinal))
            throw new InvalidDataException("Win7 WebView2 的最低版本必须使用内置 109 契约。");
        // Only the literal "4.8", ignoring case, is accepted for this id; "4.8.1" or "4.7" throws.
        if (string.Equals(requirement.Id, "dotnet-framework-4.8", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(minimum, "4.8", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(".NET Framework 4.8 契约不允许由远程目录改成其他框架版本。");
    }

    /// <summary>
    /// Size and digest come from this switch keyed by id, not from the arguments. A new catalog
    /// entry built through this helper needs a matching case, or the catalog's static
    /// initialization throws.
    /// </summary>
    private static SystemPrerequisiteDefinition Definition(string id, string name, string minimum, string uri)
    {
        var (size, digest) = id switch
        {
            "webview2-evergreen" => (258_438_352L,
                "987A9D8B3107E84F9B53B4A077D28AE4814FC3D964D5A55C559E7334BBF24D61"),
            "dotnet-framework-4.8" => (121_346_568L,
                "0A3A390C47E639D0F7FC65B21195FEE6B7F65B066F80F70C60FAB191D14B7E40"),
            "dotnet-desktop-8-x64" => (58_453_024L,
                "1C20CD6D8F04ADBCEDDACB69EF8799AAFE5D6C7E898AB5434D5FD57D53B674D5"),
            "dotnet-desktop-10-x64" => (60_001_888L,
                "61D2E1447B185D6F99C0D5799896240B48246F5440648BC031EBDB159A3BF3D1"),
            "dotnet-aspnetcore-8-x64" => (10_454_520L,
                "2819E0C6731C1AE34944778499E3D3E1CA81AC3CA05CB1CB7D252350B8E7AC65"),
            "vcpp-2015-2022-x64" => (25_635_768L,
                "CC0FF0EB1DC3F5188AE6300FAEF32BF5BEEBA4BDD6E8E445A9184072096B713B"),
            _ => throw new InvalidDataException("未知系统组件。"),
        };
        return new(){
            Id = id,
            DisplayName = name,
            DefaultMinimumVersion = minimum,
            InstallUri = uri, SizeBytes = size, Sha256 = digest};
    }
}

public sealed class SystemPrerequisiteDetector
{
    /// <summary>
    /// Release numbers at or above this value satisfy the Framework requirement; the minimum
    /// version string is not compared for that id.
    /// </summary>
    private const int NetFramework48Release = 528_040;
    private readonly ISystemPrerequisiteProbe probe;

    public SystemPrerequisiteDetector(ISystemPrerequisiteProbe? probe = null)
    {
        // Without an injected probe the detector reads the real machine through
        // WindowsSystemPrerequisiteProbe.
        this.probe = probe ?? new WindowsSystemPrerequisiteProbe();
    }

    /// <summary>
    /// A null sequence yields an empty list. Results keep input order, and duplicate requirements
    /// produce duplicate checks. A requirement that fails validation throws, and no partial list is
    /// returned.
    /// </summary>
    public IReadOnlyList<SystemPrerequisiteCheck> Check(IEnumerable<SystemPrerequisiteRequirement>? requirements)
    {
        var result = new List<SystemPrerequisiteCheck>();
        foreach (var requirement in requirements ?? Enumerable.Empty<SystemPrerequisiteRequirement>())
        {
            SystemPrerequisiteCatalog.Validate(requirement);
            var definition = SystemPrerequisiteCatalog.Get(requirement.Id);
            // This repeats Validate's resolution of the minimum, because Validate returns nothing;
            // both must stay in step.
            var minimum = string.IsNullOrWhiteSpace(requirement.MinimumVersion)
                ? definition.DefaultMinimumVersion : requirement.MinimumVersion.Trim();
            result.Add(CheckOne(requirement, definition, minimum));
        }
        return result;
    }

    /// <summary>
    /// Returns an empty string when no check is unsatisfied. Otherwise each missing item gets one
    /// line with its required version and either the detected version or a not-found note.
    /// </summary>
    public static string FormatMissing(IEnumerable<SystemPrerequisiteCheck> checks)
    {
        var toInstall = checks.Where(item => !item.IsSatisfied).ToArray();
        return toInstall.Length == 0 ? ""
            : "安装软件前需要补齐以下系统组件：\n" + string.Join("\n", toInstall.Select(item =>
                "- " + item.Definition.DisplayName + "（需要 " + item.RequiredVersion + "，本机" +
                (string.IsNullOrWhiteSpace(item.InstalledVersion) ? "未检测到" : "为 " + item.InstalledVersion) + "）")) +
            "\n\n已安装且满足版本的组件会直接复用，不会重复安装。";
    }

    internal static bool TryParseStableVersion(string? value, out Version version)
    {
        // The out value is assigned before any early return, so a failure always leaves 0.0.0.0.
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim().TrimStart('v', 'V');
        // Prerelease and build suffixes ('-' and '+') and embedded spaces make the value unstable,
        // so it fails.
        if (text.IndexOfAny(new[] { '-', '+', ' ' }) >= 0) return false;
        var parts = text.Split('.');
        if (parts.Length is < 2 or > 4) return false;
        var numbers = new int[4];
        for (var index = 0; index < parts.Length; index++)
            if (!int.TryParse(parts[index], out numbers[index]) || numbers[index] < 0) return false;
        version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    private SystemPrerequisiteCheck CheckOne(SystemPrerequisiteRequirement requirement,
        SystemPrerequisiteDefinition definition, string minimum)
    {
        // Win7 WebView2 requires an installed major version of exactly 109, so a newer runtime
        // such as 120.x still reports unsatisfied.
        if (SystemPrerequisiteIds.IsWebView2Win7(requirement.Id))
        {
            var installed = probe.GetWebView2Version() ?? "";
            var satisfied = TryParseStableVersion(installed, out var installedVersion) &&
                            installedVersion.Major == 109 &&
                            TryParseStableVersion(minimum, out var requiredVersion) &&
                            installedVersion >= requiredVersion;
            return Result(requirement, definition, minimum, installed, satisfied);
        }
        if (string.Equals(requirement.Id, "dotnet-framework-4.8", StringComparison.OrdinalIgnoreCase))
        {
            var release = probe.GetNetFrameworkRelease();
            // A missing release reads as an empty installed version, and the lifted comparison
            // null >= constant is false, so it is unsatisfied.
            return Result(requirement, definition, minimum, release is null ? "" : $"Release {release.Value}",
                release >= NetFramework48Release);
        }
        if (string.Equals(requirement.Id, "webview2-evergreen", StringComparison.OrdinalIgnoreCase))
            return CompareSingle(requirement, definition, minimum, probe.GetWebView2Version());
        if (string.Equals(requirement.Id, "vcpp-2015-2022-x64", StringComparison.OrdinalIgnoreCase))
            return CompareSingle(requirement, definition, minimum, probe.GetVisualCppRuntimeVersion("x64"));

        // Any remaining id is treated as a shared-framework runtime: ASP.NET Core for the
        // aspnetcore id and desktop otherwise, with major 10 only for the desktop-10 id.
        var isAspNet = string.Equals(requirement.Id, "dotnet-aspnetcore-8-x64", StringComparison.OrdinalIgnoreCase);
        var expectedMajor = string.Equals(requirement.Id, "dotnet-desktop-10-x64", StringComparison.OrdinalIgnoreCase)
            ? 10 : 8;
        var family = isAspNet ? "Microsoft.AspNetCore.App" : "Microsoft.WindowsDesktop.App";
        // Picks the highest parseable version of the expected major. Ordering uses parsed numbers,
        // so from "8.0.3", "8.0.26" and "10.0.1" at major 8 it picks 8.0.26, not the larger
        // string. If none match, the result is null.
        var latest = probe.GetDotNetSharedFrameworkVersions(family, "x64")
            .Where(item => TryParseStableVersion(item, out var version) && version.Major == expectedMajor)
            .OrderByDescending(item => ParseVersion(item)).FirstOrDefault();
        return CompareSingle(requirement, definition, minimum, latest);
    }

    private static SystemPrerequisiteCheck CompareSingle(SystemPrerequisiteRequirement requirement,
        SystemPrerequisiteDefinition definition, string minimum, string? installed)
    {
        // A null or unparseable installed version, or an unparseable minimum, makes the check
        // unsatisfied rather than throwing.
        var satisfied = TryParseStableVersion(minimum, out var required) &&
                        TryParseStableVersion(installed ?? "", out var actual) && actual >= required;
        return Result(requirement, definition, minimum, installed ?? "", satisfied);
    }

    /// <summary>
    /// The fallback is only a guard; the caller has already filtered out unparseable entries.
    /// </summary>
    private static Version ParseVersion(string value)
        => TryParseStableVersion(value, out var version) ? version : new Version(0, 0, 0, 0);

    private static SystemPrerequisiteCheck Result(SystemPrerequisiteRequirement requirement,
        SystemPrerequisiteDefinition definition, string minimum, string installed, bool satisfied)
        => new()
        {
            Requirement = requirement,
            Definition = definition,
            RequiredVersion = minimum,
            InstalledVersion = installed,
            IsSatisfied = satisfied,
        };
}
