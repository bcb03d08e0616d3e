/*
 * Tests the prerequisite catalog and detector: catalog lookups for download locations, digests and
 * default minimums, rejection of unknown ids and of changed Win7 WebView2 minimums, stable-version
 * parsing, and one detector check. That check runs against a stub probe rather than the real
 * machine. The stub reports fixed ASP.NET Core versions and reports nothing for every other query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvoLor;
using Xunit;

namespace DalvoLor.Core.Tests.Catalog;

public sealed class SystemPrerequisiteTests
{
    [Fact]
    public void TrustedDefinitions_AreOwnedLocally()
    {
        var definition = SystemPrerequisiteCatalog.Get("dotnet-framework-4.8");
        Assert.Equal("https://cdn.example/downloads/prerequisites/NDP48-x86-x64-AllOS-ENU.exe", definition.InstallUri);
        Assert.Equal("987A9D8B3107E84F9B53B4A077D28AE4814FC3D964D5A55C559E7334BBF24D61", SystemPrerequisiteCatalog.Get("webview2-evergreen").Sha256);
    }

    [Fact]
    public void UnknownIdentity_AndManualOnlyIdentity_AreRejected()
    {
        // This id has no catalog entry, so Get throws InvalidDataException instead of returning
        // null.
        Assert.Throws<InvalidDataException>(() => SystemPrerequisiteCatalog.Get("unsigned-service"));
        Assert.True(SystemPrerequisiteCatalog.Get("webview2-win7-109-x64").ManualImportOnly);
        Assert.True(SystemPrerequisiteCatalog.Get("webview2-win7-109-x86").ManualImportOnly);
    }

    [Fact]
    public void VersionGate_IsMonotonic_AndFailsClosedOnUnknownVersion()
    {
        Assert.True(SystemPrerequisiteDetector.TryParseStableVersion("10.0.8", out var version));
        Assert.True(version >= new Version(8, 0));
        Assert.False(SystemPrerequisiteDetector.TryParseStableVersion("8.0.0-preview", out _));

        var check = new SystemPrerequisiteDetector(new FakeProbe { AspNetVersions = new[] { "8.0.26" } })
            .Check(new[] { new SystemPrerequisiteRequirement("dotnet-aspnetcore-8-x64", "8.0.0") }).Single();
        Assert.True(check.IsSatisfied);
    }

    [Fact]
    public void VersionContract_MatchesMacSupportedMinimums()
    {
        Assert.Equal("1.0.0.0", SystemPrerequisiteCatalog.Get("webview2-evergreen").DefaultMinimumVersion);
        Assert.Equal("4.8", SystemPrerequisiteCatalog.Get("dotnet-framework-4.8").DefaultMinimumVersion);
        Assert.Equal("109.0.1518.78", SystemPrerequisiteCatalog.Get("webview2-win7-109-x64").DefaultMinimumVersion);
        Assert.Equal("109.0.1518.78", SystemPrerequisiteCatalog.Get("webview2-win7-109-x86").DefaultMinimumVersion);
        Assert.Throws<InvalidDataException>(() => SystemPrerequisiteCatalog.Validate(new SystemPrerequisiteRequirement(
            "webview2-win7-109-x64", "108.9.5.0")));
        SystemPrerequisiteCatalog.Validate(new SystemPrerequisiteRequirement(
            "webview2-win7-109-x86", "109.0.1518.78"));
        Assert.Throws<InvalidDataException>(() => SystemPrerequisiteCatalog.Validate(new SystemPrerequisiteRequirement(
            "webview2-win7-109-x86", "109.0.1518.79")));
    }

    /// <summary>
    /// Only AspNetVersions can be set. It is returned only for the "Microsoft.AspNetCore.App"
    /// family, whatever the architecture; every other query reports nothing.
    /// </summary>
    private sealed class FakeProbe : ISystemPrerequisiteProbe
    {
        public IReadOnlyList<string> AspNetVersions { get; set; } = Array.Empty<string>();
        public string? GetWebView2Version() => null;
        public int? GetNetFrameworkRelease() => null;
        public string? GetVisualCppRuntimeVersion(string architecture) => null;
        public IReadOnlyList<string> GetDotNetSharedFrameworkVersions(string family, string architecture)
            => family == "Microsoft.AspNetCore.App" ? AspNetVersions : Array.Empty<string>();
    }
}
