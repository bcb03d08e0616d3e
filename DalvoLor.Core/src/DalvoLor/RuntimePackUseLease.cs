/*
 * Represents a lease on an exact runtime pack version: it owns open file streams and keeps the
 * verified size and hash of each signed file for later drift checks. Disposing closes the streams
 * from last to first and empties the list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalvoLor {
/// <summary>锁定精确运行库版本；签名运行文件集进入本次子进程 PATH 后才允许升级/回滚触碰旧目录。</summary>
public sealed class RuntimePackUseLease : IDisposable {
    private readonly List<FileStream> files;
    internal IReadOnlyList<RuntimePackLeasedFile> SignedFiles { get; }
    public string Root { get; }

    /// <summary>
    /// The caller's stream list is kept as is, so the lease takes ownership of those streams.
    /// </summary>
    internal RuntimePackUseLease(string root, List<FileStream> files, List<RuntimePackLeasedFile> signedFiles) {
        Root = root;
        this.files = files;
        SignedFiles = signedFiles.AsReadOnly();
    }

    public void Dispose() {
        lock (this.files) {
            for (int index = this.files.Count - 1; index >= 0; index--) this.files[index].Dispose();
            // Clearing after disposal makes a second Dispose call do nothing.
            this.files.Clear();
        }
    }
}

public sealed class RuntimePackExactReference {
    public string PackId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Abi { get; set; } = "";
    public string TreeSha256 { get; set; } = "";
    public string ManifestSha256 { get; set; } = "";
}

/// <summary>精确版本租约对应的已验证文件版本，可用于子进程运行前重新核对磁盘集没有漂移。</summary>
internal sealed class RuntimePackLeasedFile {
    internal string RelativePath { get; }
    internal long SizeBytes { get; }
    internal string Sha256 { get; }
    internal RuntimePackLeasedFile(string path, long size, string hash) {
        RelativePath = path; SizeBytes = size; Sha256 = hash;
    }
}
}
