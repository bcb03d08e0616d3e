using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoLor
{
    /// <summary>
    /// The packs leased for a route's copy bindings; disposing it releases every pack lease.
    /// </summary>
    public sealed class ProductCopiedRuntimeLease : IDisposable
    {
        private readonly List<RuntimePackUseLease> packs = new List<RuntimePackUseLease>();

        public List<CopiedRuntimeSnapshot> Snapshots { get; } = new List<CopiedRuntimeSnapshot>();

        internal void Add(RuntimePackUseLease pack, CopiedRuntimeSnapshot snapshot)
        {
            packs.Add(pack);
            Snapshots.Add(snapshot);
        }

        /// <summary>
        /// The full path below root of every copied runtime file, with its signed size and hash.
        /// </summary>
        internal Dictionary<string, RuntimePackLeasedFile> Expected(string root)
        {
            return Map(root).ToDictionary(item => item.Target, item => item.File, StringComparer.OrdinalIgnoreCase);
        }

        public void CopyTo(string stagingRoot)
        {
            foreach (var item in Map(stagingRoot))
            {
                Directory.CreateDirectory(InstallationIoPath.ForIo(Path.GetDirectoryName(item.Target), false));
                File.Copy(InstallationIoPath.ForIo(item.Source, false), InstallationIoPath.ForIo(item.Target, false), false);
            }
        }

        public void Verify(string root)
        {
            foreach (var item in Map(root))
            {
                if (!VerifiedComponentReuse.Matches(item.Target, new ProductComponentFile { Path = item.File.RelativePath, SizeBytes = item.File.SizeBytes, Sha256 = item.File.Sha256 }))
                    throw new InvalidDataException("复制的共享运行包文件缺失或已变化：" + item.File.RelativePath);
            }
        }

        public void Dispose()
        {
            for (var index = packs.Count - 1; index >= 0; index--) packs[index].Dispose();
            packs.Clear();
        }

        /// <summary>
        /// A binding's RelativePath names a file or folder of the pack ("." is the whole pack); it
        /// lands at TargetRelativePath below root. Two files mapped to one place are refused.
        /// </summary>
        private List<(string Target, string Source, RuntimePackLeasedFile File)> Map(string root)
        {
            var mapped = new List<(string Target, string Source, RuntimePackLeasedFile File)>();
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < packs.Count; index++)
            {
                var source = string.Join("/", (Snapshots[index].RelativePath ?? "").Replace('\\', '/').Split('/').Where(part => part.Length != 0 && part != "."));
                var target = VerifiedComponentReuse.SafePath(root, Snapshots[index].TargetRelativePath, true);
                var count = mapped.Count;
                foreach (var file in packs[index].SignedFiles)
                {
                    string rest;
                    if (source.Length == 0) rest = file.RelativePath;
                    else if (string.Equals(file.RelativePath, source, StringComparison.OrdinalIgnoreCase)) rest = "";
                    else if (file.RelativePath.StartsWith(source + "/", StringComparison.OrdinalIgnoreCase)) rest = file.RelativePath.Substring(source.Length + 1);
                    else continue;
                    var path = rest.Length == 0 ? target : VerifiedComponentReuse.SafePath(target, rest, false);
                    if (!targets.Add(path)) throw new InvalidDataException("复制型运行包文件目标重复。");
                    mapped.Add((path, VerifiedComponentReuse.SafePath(packs[index].Root, file.RelativePath, false), file));
                }
                if (mapped.Count == count) throw new InvalidDataException("复制型运行包绑定路径不存在：" + Snapshots[index].RelativePath);
            }
            return mapped;
        }
    }
}
