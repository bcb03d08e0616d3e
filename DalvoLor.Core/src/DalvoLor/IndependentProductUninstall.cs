/*
 * Manages the four standalone products that are kept outside the platform: it resolves each one's
 * program and storage roots and reads and checks its install-state JSON. HoldHost verifies a host
 * program folder against an RSA-signed manifest and per-file SHA-256 hashes, and keeps every
 * checked file open until the returned lease is disposed. CopyTree and CopyFile move data without
 * overwriting different content. Relocate rewrites paths in a state record from an old program
 * root to a new one. Inside and Same compare full paths case-insensitively and ignore trailing
 * separators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class IndependentProductUninstall
    {
        public static readonly IReadOnlyList<string> ProductKeys=Array.AsReadOnly(new[]{"photo-layout-tool","banner-print","cdr-version-converter","erp-font-manager"});
        /// <summary>
        /// Owns the streams that HoldHost opened with FileShare.Read, so other processes cannot
        /// write or delete the verified files until Dispose runs.
        /// </summary>
        private sealed class HostLease:IDisposable
        {
            public readonly List<FileStream> Files=new List<FileStream>();
            public void Dispose(){foreach(var file in Files)file.Dispose();}
        }
        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Banner-Print" is not supported.
        /// </summary>
        public static bool Supports(string key){return ProductKeys.Contains(key,StringComparer.Ordinal);}
        public static bool HasLocalTestOverride(string stateRoot,string key)
        {
            RequireProduct(key);
            // The override file sits beside the state root, not inside it: for stateRoot
            // C:\a\state the path is C:\a\local-test-overrides\<key>.json.
            var path=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(stateRoot)),"local-test-overrides",key+".json");
            ManagedProductDataPaths.RequireNoReparse(path);
            return File.Exists(path);
        }
        public static string SafePath(string root,string relative)
        {
            return VerifiedComponentReuse.SafePath(root,relative,false);
        }
        public static void ValidateOwnedState(PlatformProductState state)
        {
            ProductTransactionEngine.ValidateOwnedVersion(state.ProductKey,state.ActiveVersionDirectory,state.InstallationRoot);
        }
        public static string ProgramRoot(string key)
        {
            RequireProduct(key);
            // For example, LocalApplicationData\Programs\DalvoLor\Standalone\banner-print.
            // Unsupported keys throw before any path is built.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","DalvoLor","Standalone",key);
        }
        public static string StorageRoot(string key)
        {
            RequireProduct(key);
            // Kept apart from ProgramRoot: this is LocalApplicationData\DalvoLor\Standalone\<key>
            // and has no Programs segment.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DalvoLor","Standalone",key);
        }
        public static string StatePath(string key)
        {
            // For banner-print this gives
            // ...\Standalone\banner-print\state\products\banner-print.json.
            return Path.Combine(StorageRoot(key),"state","products",key+".json");
        }
        public static void RequireProduct(string key)
        {
            if(!Supports(key))throw new InvalidDataException("此软件不在独立保留范围内："+key);
        }
        public static bool HasInstallation(string key)
        {
            // Only checks that the file exists. Its content is checked by ReadState.
            var state=StatePath(key);
            ManagedProductDataPaths.RequireNoReparse(state);return File.Exists(state);
        }
        public static PlatformProductState ReadState(string path,string key)
        {
            ManagedProductDataPaths.RequireNoReparse(path);
            // The size is capped at 4 MiB before the whole text is read into memory.
            if(new FileInfo(path).Length>4L*1024*1024)throw new InvalidDataException("软件安装记录过大。");
            var state=Json().Deserialize<PlatformProductState>(File.ReadAllText(path,System.Text.Encoding.UTF8));
            // Only a schema 2 record for the same key with status "installed" is accepted. An
            // empty JSON that deserializes to null is rejected too.
            if(state==null||state.SchemaVersion!=2||state.ProductKey!=key||state.Status!="installed")throw new InvalidDataException("软件安装记录无效："+key);
            return state;
        }
        /// <summary>
        /// Each call builds a new serializer with a 32 MiB length limit and a recursion depth of
        /// 100.
        /// </summary>
        private static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=32*1024*1024,RecursionLimit=100};}
        public sealed class HostManifest{public List<HostClient> Clients{get;set;}=new List<HostClient>();}
        /// <summary>
        /// Files maps a path relative to the host root to its expected SHA-256 hex digest.
        /// </summary>
        public sealed class HostClient{public string Role{get;set;}="";public string Executable{get;set;}="";public Dictionary<string,string> Files{get;set;}=new Dictionary<string,string>();}
        /// <summary>
        /// Derives from MarshalByRefObject, so HoldHost calls ReadProduct through a proxy and the
        /// probe runs inside the temporary AppDomain.
        /// </summary>
        public sealed class CompiledIdentityProbe:MarshalByRefObject
        {
            public string ReadProduct(string path){return StandaloneHostUpdatePolicy.ReadCompiledProduct(path);}
        }
        /// <summary>
        /// First the signature on organizer-host.json is checked. Then the single platform client,
        /// its required files and their hashes are checked, along with the rule that no unlisted
        /// .exe, .dll or .config file may exist. Last, the product key compiled into each
        /// executable must match key. The caller must keep the result alive for as long as the
        /// check should hold.
        /// </summary>
        public static IDisposable HoldHost(string root,string key)
        {
            RequireProduct(key);
            ManagedProductDataPaths.RequireNoReparse(root);
            var held=new HostLease();
            try{
                // Each stream is added to the lease before its size check. That way a file over 64
                // MiB is still closed by the catch, and files that pass stay locked.
                Func<string,byte[]> read=relative=>{
                    var path=VerifiedComponentReuse.SafePath(root,relative,false);
                    ManagedProductDataPaths.RequireNoReparse(path);
                    var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);held.Files.Add(stream);
                    if(stream.Length>64L*1024*1024)throw new InvalidDataException("独立运行组件过大。");
                    using(var copy=new MemoryStream()){stream.CopyTo(copy);return copy.ToArray();}
                };
                // The signature file holds the raw signature bytes over the exact manifest bytes.
                var manifestBytes=read("organizer-host.json");var signature=read("organizer-host.json.sig");
                // The public key comes from an embedded resource. If it is missing, a
                // CryptographicException is thrown rather than verification being skipped.
                using(var blob=typeof(IndependentProductUninstall).Assembly.GetManifestResourceStream("DalvoLor.StandaloneLocalAuthority.blob")??throw new CryptographicException("缺少独立组件身份公钥。"))
                using(var publicBuffer=new MemoryStream()){blob.CopyTo(publicBuffer);using(var publicKey=CngKey.Import(publicBuffer.ToArray(),CngKeyBlobFormat.GenericPublicBlob))using(var rsa=new RSACng(publicKey))if(!rsa.VerifyData(manifestBytes,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new CryptographicException("独立组件签名无效。");}
                // The same verified bytes are parsed, so the manifest used below is the one that
                // was signed.
                var manifest=Json().Deserialize<HostManifest>(System.Text.Encoding.UTF8.GetString(manifestBytes));
                var clients=manifest.Clients.Where(client=>client.Role=="platform").ToArray();
                // Exactly one client with role "platform" is allowed, and its executable must be
                // DalvoLor.exe.
                if(clients.Length!=1||clients[0].Executable!="DalvoLor.exe")throw new InvalidDataException("独立组件身份不唯一。");
                var files=clients[0].Files;
                // The runtime closure must list these four files. Other listed files are allowed
                // and are hashed too.
                foreach(var required in new[]{"DalvoLor.exe","DalvoLor.Core.dll","DalvoLorMaintenance.exe","DalvoLorLauncher.exe"})if(!files.ContainsKey(required))throw new InvalidDataException("独立组件缺少运行闭包。");
                using(var sha=SHA256.Create())
                {
                    // Every listed file is read through read, so it is also held open. Hex gives
                    // lowercase, and the manifest value is compared ignoring case.
                    foreach(var item in files)if(!string.Equals(Hex(sha.ComputeHash(read(item.Key))),item.Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("独立组件文件校验失败："+item.Key);
                    // The whole tree is scanned, and extensions match case-insensitively. For
                    // example, plugins\x.DLL that is not listed in the manifest fails. Files with
                    // other extensions are not checked here.
                    foreach(var path in Directory.EnumerateFiles(root,"*",SearchOption.AllDirectories).Where(candidate=>new[]{".exe",".dll",".config"}.Contains(Path.GetExtension(candidate),StringComparer.OrdinalIgnoreCase)))if(!files.Keys.Any(relative=>Same(Path.Combine(root,relative),path)))throw new InvalidDataException("独立组件含未签名运行文件。");
                }
                // Setting ApplicationBase to this assembly's folder lets the new domain load the
                // CompiledIdentityProbe type.
                var setup=new AppDomainSetup{ApplicationBase=Path.GetDirectoryName(typeof(CompiledIdentityProbe).Assembly.Location)};
                // A GUID keeps the domain name unique. The finally block unloads the domain
                // whether probing passes or throws.
                var domain=AppDomain.CreateDomain("IndependentIdentity-"+Guid.NewGuid().ToString("N"),null,setup);
                try{
                    var probe=(CompiledIdentityProbe)domain.CreateInstanceFromAndUnwrap(typeof(CompiledIdentityProbe).Assembly.Location,typeof(CompiledIdentityProbe).FullName);
                    // Only the three executables are probed, not DalvoLor.Core.dll. Each must
                    // report exactly this product key.
                    foreach(var executable in new[]{"DalvoLor.exe","DalvoLorMaintenance.exe","DalvoLorLauncher.exe"})if(probe.ReadProduct(Path.Combine(root,executable))!=key)throw new InvalidDataException("独立运行组件不属于此软件。");
                }finally{AppDomain.Unload(domain);}
                // On success the file handles stay open inside the lease. On any failure the catch
                // disposes them and rethrows.
                return held;
            }catch{held.Dispose();throw;}
        }
        /// <summary>
        /// Copies a directory recursively through CopyFile. A missing source does nothing, and
        /// existing identical files are accepted.
        /// </summary>
        public static void CopyTree(string source,string target)
        {
            ManagedProductDataPaths.RequireNoReparse(source);
            ManagedProductDataPaths.RequireNoReparse(target);
            if(!Directory.Exists(source))return;
            // For example, source C:\d and target C:\d\backup are rejected, because otherwise the
            // copy would walk into its own output.
            if(Inside(target,source)||Inside(source,target))throw new InvalidDataException("迁移文件目录不能互相包含。");
            Directory.CreateDirectory(target);
            foreach(var item in Directory.EnumerateFileSystemEntries(source))
            {
                ManagedProductDataPaths.RequireNoReparse(item);
                var path=Path.Combine(target,Path.GetFileName(item));
                if(Directory.Exists(item))CopyTree(item,path);else CopyFile(item,path);
            }
        }
        /// <summary>
        /// Repeatable: a target with the same hash is left alone, and a different target throws
        /// without being overwritten. Otherwise the data goes to a staging file, is flushed,
        /// rehashed and then moved into place.
        /// </summary>
        public static void CopyFile(string source,string target)
        {
            ManagedProductDataPaths.RequireNoReparse(source);
            ManagedProductDataPaths.RequireNoReparse(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var sha=SHA256.Create())
            {
                // Hashing reads the stream to its end, so Position is reset for the CopyTo below.
                var sourceHash=sha.ComputeHash(input);input.Position=0;
                if(File.Exists(target))
                {
                    using(var existing=new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read))if(!sourceHash.SequenceEqual(sha.ComputeHash(existing)))throw new IOException("迁移目标已有不同内容，原数据未覆盖："+Path.GetFileName(target));
                    return;
                }
                // A GUID suffix keeps parallel or leftover staging files from colliding. The
                // finally removes it if the move did not happen.
                var staging=target+".migration-"+Guid.NewGuid().ToString("N");
                try{
                    // CreateNew fails rather than reuse an existing file. Flush(true) pushes the
                    // data to disk before the recheck.
                    using(var output=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                    {input.CopyTo(output);output.Flush(true);}
                    using(var check=File.OpenRead(staging))if(!sourceHash.SequenceEqual(sha.ComputeHash(check)))throw new IOException("迁移副本校验失败。");
                    // File.Move throws if the target appeared after the existence check, and it
                    // never replaces that file.
                    File.Move(staging,target);
                    return;
                }
                finally{if(File.Exists(staging))File.Delete(staging);}
            }
        }
        /// <summary>
        /// Converts the state into generic JSON dictionaries and arrays and rewrites every rooted
        /// string, keys included, that lies under oldProgram. For example, with old C:\P\old and
        /// new D:\N\, the value C:\P\old\bin\a.exe becomes D:\N\bin\a.exe and C:\P\old becomes
        /// D:\N. Relative and other strings pass through unchanged.
        /// </summary>
        public static PlatformProductState Relocate(PlatformProductState state,string oldProgram,string newProgram)
        {
            RequireProduct(state.ProductKey);
            var serializer=Json();
            Func<object,object> map=null;
            map=value=>{
                var text=value as string;
                if(text!=null&&Path.IsPathRooted(text)&&Inside(text,oldProgram))
                    return newProgram.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)
                        +Path.GetFullPath(text).Substring(Path.GetFullPath(oldProgram).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).Length);
                var dictionary=value as IDictionary<string,object>;
                if(dictionary!=null)return dictionary.ToDictionary(item=>(string)map(item.Key),item=>map(item.Value));
                var array=value as object[];
                if(array!=null)return array.Select(map).ToArray();
                return value;
            };
            // The typed state is serialized, read back as a generic object graph, rewritten by map
            // and then deserialized into a new PlatformProductState. The input object is not
            // modified.
            return serializer.Deserialize<PlatformProductState>(serializer.Serialize(map(serializer.DeserializeObject(serializer.Serialize(state)))));
        }
        /// <summary>
        /// True for the root itself or anything strictly below it. Appending a separator to the
        /// prefix keeps C:\ab from counting as inside C:\a.
        /// </summary>
        public static bool Inside(string path,string root)
        {
            if(Same(path,root))return true;
            var p=Path.GetFullPath(path);var r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            return p.StartsWith(r+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
        }
        public static bool Same(string left,string right)
        {
            // For example, "C:\a\" and "c:\A" are equal.
            return string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Lowercase hex with no dashes, as compared in HoldHost.
        /// </summary>
        static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
    }
}
