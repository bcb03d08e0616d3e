/*
 * Reads signed offline .ygybundle zip archives and imports what they contain. Inspect verifies
 * envelope.json against the trust source and branches on its kind. A runtime-pack is handed to
 * RuntimePackStore. A foundation-bundle manifest is checked entry by entry against the archive.
 * Import inspects again, then extracts each declared runtime pack and prerequisite installer into
 * a temporary folder, rechecks its hash and passes it on. ImportPhotoModel holds the bundle open
 * while it validates and imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class OfflineBundleImporter
    {
        /// <summary>
        /// 4 GiB, the upper limit for the bundle file and for each declared entry.
        /// </summary>
        private const long MaximumBundleBytes = 4L * 1024 * 1024 * 1024;

        /// <summary>
        /// The handle shares only Read, so no other process can write to the bundle between
        /// inspection and import. Import re-inspects the file anyway.
        /// </summary>
        public static OfflineBundleInspection ImportPhotoModel(string bundlePath,CatalogSource trust,RuntimePackStore runtimeStore=null,string prerequisiteCacheRoot=null)
        {
            using(new FileStream(Path.GetFullPath(bundlePath),FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // The inspection goes through OptionalPhotoModel.ValidateImport before anything is
                // imported.
                var inspection=Inspect(bundlePath,trust);OptionalPhotoModel.ValidateImport(inspection);
                return Import(bundlePath,trust,runtimeStore,prerequisiteCacheRoot);
            }
        }

        public static OfflineBundleInspection Inspect(string bundlePath,CatalogSource trust)
        {
            var payload=CatalogSecurity.VerifyPayload(ReadEnvelope(bundlePath),trust);
            var serializer=new JavaScriptSerializer{MaxJsonLength=32*1024*1024};
            var head=serializer.Deserialize<Dictionary<string,object>>(payload)??throw new InvalidDataException("离线包签名清单无效。");
            // A missing or null kind becomes an empty string, which then fails the
            // foundation-bundle check below.
            var kind=head.TryGetValue("kind",out var kindValue)?Convert.ToString(kindValue)??"":"";
            if(string.Equals(kind,"runtime-pack",StringComparison.Ordinal))
            {
                var runtime=RuntimePackStore.InspectBundle(bundlePath,trust);
                // For runtime packs the identity comes from the inner pack manifest read by
                // RuntimePackStore, and the count is always 1.
                return new OfflineBundleInspection{Kind=kind,BundleId=runtime.Manifest.PackId,Version=runtime.Manifest.Version,RuntimePackCount=1,RuntimePackIds=new List<string>{runtime.Manifest.PackId}};
            }
            if(!string.Equals(kind,"foundation-bundle",StringComparison.Ordinal))throw new InvalidDataException("不支持的离线包类型。");
            var manifest=serializer.Deserialize<FoundationBundleManifest>(payload)??throw new InvalidDataException("基础资源包清单无效。");
            ValidateFoundation(bundlePath,manifest);
            return new OfflineBundleInspection{Kind=manifest.Kind,BundleId=manifest.BundleId,Version=manifest.Version,RuntimePackCount=manifest.RuntimePacks.Count,PrerequisiteCount=manifest.Prerequisites.Count,RuntimePackIds=manifest.RuntimePacks.Select(item=>item.PackId).ToList()};
        }

        public static OfflineBundleInspection Import(string bundlePath,CatalogSource trust,RuntimePackStore runtimeStore=null,string prerequisiteCacheRoot=null)
        {
            var inspection=Inspect(bundlePath,trust);
            // Runtime packs are imported whole. Without a store, a default RuntimePackStore with
            // null arguments is used.
            if(inspection.Kind=="runtime-pack")
            {
                var state=(runtimeStore??new RuntimePackStore(null,null,null)).Import(bundlePath,trust);
                return new OfflineBundleInspection{Kind="runtime-pack",BundleId=state.PackId,Version=state.Version,RuntimePackCount=1};
            }
            // The envelope is read and verified again instead of reusing values from Inspect.
            var payload=CatalogSecurity.VerifyPayload(ReadEnvelope(bundlePath),trust);
            var serializer=new JavaScriptSerializer{MaxJsonLength=32*1024*1024};
            var manifest=serializer.Deserialize<FoundationBundleManifest>(payload)??throw new InvalidDataException("基础资源包清单无效。");
            // Each import gets its own GUID-named temp folder. The finally deletes it and ignores
            // cleanup errors.
            var staging=Path.Combine(Path.GetTempPath(),"DalvoLor-foundation-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
            try
            {
                using(var archive=ZipFile.OpenRead(Path.GetFullPath(bundlePath)))
                {
                    foreach(var item in manifest.RuntimePacks)
                    {
                        var extracted=ExtractVerified(archive,item.EntryPath,item.SizeBytes,item.Sha256,staging,".ygybundle");
                        var state=(runtimeStore??new RuntimePackStore(null,null,null)).Import(extracted,trust);
                        // The imported pack must match the outer manifest: the pack id ignoring
                        // case and the version exactly.
                        if(!string.Equals(state.PackId,item.PackId,StringComparison.OrdinalIgnoreCase)||!string.Equals(state.Version,item.Version,StringComparison.Ordinal))throw new InvalidDataException("基础资源包中的运行包身份与外层签名清单不一致。");
                    }
                    foreach(var item in manifest.Prerequisites)
                    {
                        var trusted=SystemPrerequisiteCatalog.Get(item.Id);
                        // The size and hash of a prerequisite must equal the platform catalog's
                        // entry for that id, not just the bundle's own manifest.
                        if(trusted.SizeBytes!=item.SizeBytes||!string.Equals(trusted.Sha256,item.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("基础资源包中的系统组件版本不在当前平台信任清单内。");
                        var extracted=ExtractVerified(archive,item.EntryPath,item.SizeBytes,item.Sha256,staging,".exe");
                        SystemPrerequisiteInstaller.ImportVerifiedInstaller(extracted,trusted,prerequisiteCacheRoot);
                    }
                    // Returns the inspection made at the start, not values from the imported
                    // states.
                    return inspection;
                }
            }
            finally{try{if(Directory.Exists(staging))Directory.Delete(staging,true);}catch{}}
        }

        /// <summary>
        /// Accepts only an existing .ygybundle file from 1 byte to 4 GiB. It must contain exactly
        /// one envelope.json entry, with backslashes normalized, of at most 4 MiB, decoded as UTF-8
        /// with BOM detection.
        /// </summary>
        internal static string ReadEnvelope(string bundlePath)
        {
            var file=new FileInfo(Path.GetFullPath(bundlePath));
            if(!file.Exists||!string.Equals(file.Extension,".ygybundle",StringComparison.OrdinalIgnoreCase)||file.Length<=0||file.Length>MaximumBundleBytes)throw new InvalidDataException("离线包必须是有效且大小受限的 .ygybundle 文件。");
            using(var archive=ZipFile.OpenRead(file.FullName))
            {
                var entries=archive.Entries.Where(item=>Normalize(item.FullName)=="envelope.json").ToArray();
                if(entries.Length!=1||entries[0].Length>4L*1024*1024)throw new InvalidDataException("离线包缺少唯一签名清单。");
                using(var reader=new StreamReader(entries[0].Open(),Encoding.UTF8,true,4096,false))return reader.ReadToEnd();
            }
        }

        private static void ValidateFoundation(string bundlePath,FoundationBundleManifest manifest)
        {
            // The id is 3 to 80 characters of lowercase letters, digits, dots and hyphens,
            // starting with a letter or digit. The version is like 1.2.3 or 1.2.3-beta.1.
            if(manifest.SchemaVersion!=1||manifest.Kind!="foundation-bundle"||!Regex.IsMatch(manifest.BundleId??"","^[a-z0-9][a-z0-9.-]{2,79}$")||!Regex.IsMatch(manifest.Version??"","^[0-9]+\\.[0-9]+\\.[0-9]+(?:[-+][A-Za-z0-9.-]+)?$"))throw new InvalidDataException("基础资源包身份无效。");
            var runtimePacks=manifest.RuntimePacks??new List<FoundationRuntimePackEntry>();
            var prerequisites=manifest.Prerequisites??new List<FoundationPrerequisiteEntry>();
            // At least one runtime pack is required, and runtime packs and prerequisites together
            // may not exceed 32.
            if(runtimePacks.Count==0||runtimePacks.Count+prerequisites.Count>32)throw new InvalidDataException("基础资源包内容数量无效。");
            // Keyed by entry path with ordinal comparison, so a path declared twice in either list
            // is rejected.
            var declared=new Dictionary<string,(long Size,string Hash)>(StringComparer.Ordinal);
            foreach(var item in runtimePacks)
            {
                ValidateEntry(item.EntryPath,item.SizeBytes,item.Sha256,".ygybundle");
                if(!Regex.IsMatch(item.PackId??"","^[a-z0-9][a-z0-9.-]{2,79}$")||declared.ContainsKey(item.EntryPath))throw new InvalidDataException("基础资源包运行包条目无效。");
                declared.Add(item.EntryPath,(item.SizeBytes,item.Sha256));
            }
            foreach(var item in prerequisites)
            {
                ValidateEntry(item.EntryPath,item.SizeBytes,item.Sha256,".exe");var trusted=SystemPrerequisiteCatalog.Get(item.Id);
                if(trusted.SizeBytes!=item.SizeBytes||!string.Equals(trusted.Sha256,item.Sha256,StringComparison.OrdinalIgnoreCase)||declared.ContainsKey(item.EntryPath))throw new InvalidDataException("基础资源包系统组件条目无效。");
                declared.Add(item.EntryPath,(item.SizeBytes,item.Sha256));
            }
            using(var archive=ZipFile.OpenRead(Path.GetFullPath(bundlePath)))
            {
                var seen=new HashSet<string>(StringComparer.Ordinal);
                // Every archive entry except the envelope must be declared, appear only once and
                // match its declared length and hash. Because paths are normalized, "a\b" and
                // "a/b" count as duplicates.
                foreach(var entry in archive.Entries)
                {
                    var path=Normalize(entry.FullName);if(path=="envelope.json")continue;
                    if(!declared.TryGetValue(path,out var expected)||!seen.Add(path)||entry.Length!=expected.Size)throw new InvalidDataException("基础资源包包含未声明、重复或长度不符的条目。");
                    using(var stream=entry.Open())if(!string.Equals(Hash(stream),expected.Hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("基础资源包条目摘要不匹配。");
                }
                // Ensures that no declared entry is missing from the archive.
                if(seen.Count!=declared.Count)throw new InvalidDataException("基础资源包内容闭包不完整。");
            }
        }

        /// <summary>
        /// Finds the entry again at import time, requires it to be unique with the declared size,
        /// copies it to a random name in root and hashes the written file from disk.
        /// </summary>
        private static string ExtractVerified(ZipArchive archive,string entryPath,long size,string hash,string root,string extension)
        {
            var matches=archive.Entries.Where(item=>Normalize(item.FullName)==entryPath).ToArray();
            if(matches.Length!=1||matches[0].Length!=size)throw new InvalidDataException("基础资源包条目在导入期间发生变化。");
            var output=Path.Combine(root,Guid.NewGuid().ToString("N")+extension);
            using(var input=matches[0].Open())using(var file=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(file);
            using(var file=File.OpenRead(output))if(!string.Equals(Hash(file),hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("基础资源包条目提取后摘要不匹配。");
            return output;
        }

        private static void ValidateEntry(string path,long size,string hash,string extension)
        {
            // The path must already use forward slashes and be relative with no "..", and it must
            // end in the given extension. For example, "packs/a.ygybundle" passes and
            // "packs\a.ygybundle" fails. Size must be 1 byte to 4 GiB, and the hash must be 64 hex
            // digits.
            if(Normalize(path)!=path||path.StartsWith("/",StringComparison.Ordinal)||path.Contains("..")||!path.EndsWith(extension,StringComparison.OrdinalIgnoreCase)||size<=0||size>MaximumBundleBytes||!Regex.IsMatch(hash??"","^[A-Fa-f0-9]{64}$"))throw new InvalidDataException("基础资源包条目路径、长度或摘要无效。");
        }

        private static string Normalize(string value){return (value??"").Replace('\\','/');}
        /// <summary>
        /// Hashes from the stream's current position to its end and returns lowercase hex.
        /// </summary>
        internal static string Hash(Stream stream){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
    }
}
