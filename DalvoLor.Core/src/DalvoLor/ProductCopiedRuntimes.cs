using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoLor
{
    /// <summary>
    /// Copy-mounted runtime packs: the route's "copy" bindings place pack files inside the
    /// product's own version folder instead of exporting an OBLETIX_* variable.
    /// </summary>
    public static class ProductCopiedRuntimes
    {
        /// <summary>
        /// Leases the pack of every copy binding. With exact set, each binding leases the very
        /// pack version its recorded snapshot names; otherwise the installed version is used.
        /// </summary>
        public static ProductCopiedRuntimeLease Acquire(ProductRoute route, RuntimePackStore store, CatalogSource trust, List<CopiedRuntimeSnapshot> expected = null, bool exact = false)
        {
            var bindings = CopyBindings(route);
            if (exact) ValidateSnapshots(route, expected);
            var lease = new ProductCopiedRuntimeLease();
            try
            {
                for (var index = 0; index < bindings.Count; index++)
                {
                    var binding = bindings[index];
                    var reference = exact ? expected[index].Reference : Reference(
                        store.Read(binding.PackId) ?? throw new InvalidOperationException("缺少共享运行包：" + binding.PackId));
                    lease.Add(store.AcquireExact(reference, trust), new CopiedRuntimeSnapshot
                    {
                        Reference = reference,
                        RelativePath = binding.RelativePath,
                        TargetRelativePath = binding.TargetRelativePath
                    });
                }
                return lease;
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The recorded snapshots must follow the route's copy bindings one for one, in order,
        /// with the same pack and paths.
        /// </summary>
        public static void ValidateSnapshots(ProductRoute route, List<CopiedRuntimeSnapshot> snapshots)
        {
            var bindings = CopyBindings(route);
            snapshots = snapshots ?? new List<CopiedRuntimeSnapshot>();
            if (snapshots.Count != bindings.Count || bindings.Where((binding, index) => snapshots[index]?.Reference == null
                || !string.Equals(snapshots[index].Reference.PackId, binding.PackId, StringComparison.OrdinalIgnoreCase)
                || snapshots[index].RelativePath != binding.RelativePath
                || snapshots[index].TargetRelativePath != binding.TargetRelativePath).Any())
                throw new InvalidDataException("复制型运行包记录与签名安装路线不一致。");
        }

        private static List<RuntimePackBinding> CopyBindings(ProductRoute route)
        {
            return (route.RuntimePackBindings ?? new List<RuntimePackBinding>())
                .Where(binding => (string.IsNullOrWhiteSpace(binding.MountMode) ? "reference" : binding.MountMode.Trim().ToLowerInvariant()) == "copy")
                .ToList();
        }

        private static RuntimePackExactReference Reference(RuntimePackState state)
        {
            return new RuntimePackExactReference { PackId = state.PackId, Version = state.Version, Abi = state.Abi, TreeSha256 = state.TreeSha256, ManifestSha256 = state.ManifestSha256 };
        }
    }
}
