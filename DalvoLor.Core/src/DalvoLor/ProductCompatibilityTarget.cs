/*
 * Describes a signed compatibility profile that maps product targets and may carry a system scope
 * limited to Windows 7 SP1. ValidateSystem rejects a scoped profile unless its updater floor is at
 * least 0.6.93, it changes no mandatory product versions, it lists 1 to 128 targets, and its
 * architecture is any, x86 or x64. Matches then tests a machine profile against that scope.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalvoLor {
/// <summary>签名兼容档只能解除旧 Updater 对特定产品新版的误锁，不能改变恒定强制更新规则。</summary>
public sealed class ProductCompatibilityTarget {
    public string MinimumUpdaterVersion { get; set; } = "";
    public Dictionary<string, string> Targets { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> MandatoryProductVersions { get; set; } = new Dictionary<string, string>();
    public ProductCompatibilitySystem System { get; set; }

    public void ValidateSystem() {
        // Profiles without a system scope skip every check here.
        if (System == null) return;
        if (PlatformUpdatePolicy.CompareVersion(MinimumUpdaterVersion, "0.6.93") < 0 || MandatoryProductVersions == null ||
            MandatoryProductVersions.Count != 0 || Targets == null || Targets.Count == 0 || Targets.Count > 128 ||
            System.Edition != "win7-sp1" ||
            (System.Architecture != "any" && System.Architecture != "x86" && System.Architecture != "x64"))
            throw new InvalidDataException("系统兼容档必须限定Win7 SP1且不能修改强制更新规则。");
    }
}

/// <summary>系统兼容档按签名目录发布的 Windows 实际 Edition/Architecture 匹配，避免 7601 代号误放行非 Win7 系统。</summary>
public sealed class ProductCompatibilitySystem {
    public string Edition { get; set; } = "";
    public string Architecture { get; set; } = "";

    public bool Matches(PlatformSystemProfile profile) {
        // Example: Windows 6.1.7601 reporting "X64" matches Architecture "x64" because the
        // comparison ignores case, while version 6.2 never matches.
        return Edition == "win7-sp1" && profile.WindowsVersion.Major == 6 && profile.WindowsVersion.Minor == 1 &&
            profile.WindowsVersion.Build >= 7601 && (Architecture == "any" ||
                string.Equals(Architecture, profile.Architecture, StringComparison.OrdinalIgnoreCase));
    }
}
}
