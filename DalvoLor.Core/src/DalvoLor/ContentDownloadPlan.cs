/*
 * Plans and performs delta installation of content-v1 components, where each file is split into
 * objects of up to 1 MiB, each stored deflate-compressed under its own download hash. Create
 * validates the route, then finds a source for each distinct object: first a verified packed file
 * in the cache, then a matching 1 MiB-aligned block inside files of installed version directories;
 * objects left over become Downloads. Assemble later rebuilds each file from those sources or the
 * cache, verifying every object and the final file hash. Assemble relies on the sources map filled
 * by Create, so it must run on the plan that Create returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace DalvoLor
{
    public sealed class ContentDownloadPlan
    {
        public const string Format = "content-v1";
        /// <summary>
        /// Object size limit and planning read-block size (1 MiB); installed files are hashed in
        /// blocks of exactly this size, so only objects at multiples of it can be matched.
        /// </summary>
        public const int BlockSize = 1 << 20;
        public List<ContentObject> Downloads { get; } = new List<ContentObject>();
        /// <summary>
        /// Maps an object's content hash to where its bytes were found. Lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, Source> sources = new Dictionary<string, Source>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Total compressed bytes still to fetch, summed over objects that have no source.
        /// </summary>
        public long DownloadBytes => Downloads.Sum(item => item.DownloadSizeBytes);

        /// <summary>
        /// Work counters for planning and assembly; they are only ever incremented.
        /// </summary>
        internal long PlanningDirectoriesEnumerated { get; private set; }
        internal long PlanningSourceFilesOpened { get; private set; }
        internal long PlanningSourceBytesRead { get; private set; }
        internal long AssemblySourceFilesOpened { get; private set; }
        internal long AssemblySourceBytesRead { get; private set; }
        internal long WholeFilesCopied { get; private set; }
        internal long PackedFilesOpened { get; private set; }
        internal long PackedBytesRead { get; private set; }

        /// <summary>
        /// The cache file name is the lowercased download hash plus the object extension, so one
        /// object has one cache path whatever case the manifest uses.
        /// </summary>
        public static string CachePath(string cacheRoot, ContentObject item)
            => VerifiedComponentReuse.SafePath(cacheRoot, item.DownloadSha256.ToLowerInvariant() + ".ygyobj");

        /// <summary>
        /// Throws InvalidDataException on the first bad entry; only components whose ArchiveType is
        /// the content format are checked.
        /// </summary>
        public static void Validate(ProductRoute route)
        {
            string systemTemp = Path.GetTempPath();
            // Shared across all components, so the same target path in two components is rejected
            // as a duplicate.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var objects = new Dictionary<string, ContentObject>(StringComparer.OrdinalIgnoreCase);
            foreach (ProductComponent component in route.Components.Where(c => c.ArchiveType == Format))
            {
                if (component.Files.Count == 0 || component.Files.Count > 20000)
                    throw new InvalidDataException("内容清单文件数无效。");
                foreach (ProductComponentFile file in component.Files)
                {
                    // The system temp directory is only a base for checking that the combined
                    // relative path stays inside a root; nothing is written there.
                    string absolute = VerifiedComponentReuse.ValidateRelativePath(systemTemp, Path.Combine(component.TargetRelativePath, file.Path));
                    if (!paths.Add(absolute) || !HashValid(file.Sha256) || file.SizeBytes < 0) throw new InvalidDataException("内容清单路径或哈希无效。");
                    long assembled = 0;
                    foreach (ContentObject chunk in file.Objects)
                    {
                        // Each object holds 1 to 1,048,576 decoded bytes, and its compressed form
                        // may be up to 64 KiB larger, allowing for incompressible data.
                        if (!HashValid(chunk.Sha256) || !HashValid(chunk.DownloadSha256) || chunk.SizeBytes <= 0 || chunk.SizeBytes > BlockSize
                            || chunk.DownloadSizeBytes <= 0 || chunk.DownloadSizeBytes > BlockSize + 64 * 1024 || chunk.Encoding != "deflate")
                            throw new InvalidDataException("内容对象格式无效。");
                        CdnDownloadPolicy.Validate(chunk.Url);
                        // The URL must exactly equal a fixed address built from the download hash
                        // as written, so any case change in the hash also fails.
                        string expected = "https://cdn.dalvolor.example/downloads/dalvolor/objects/v1/"
                            + chunk.DownloadSha256 + ".ygyobj";
                        if (chunk.Url != expected) throw new InvalidDataException("内容对象必须使用统一且与哈希匹配的地址。");
                        // The same content hash may appear in many files, but every occurrence
                        // must agree on sizes, download hash and URL.
                        if (objects.TryGetValue(chunk.Sha256, out ContentObject previous)
                            && (previous.SizeBytes != chunk.SizeBytes || previous.DownloadSha256 != chunk.DownloadSha256
                                || previous.DownloadSizeBytes != chunk.DownloadSizeBytes || previous.Url != chunk.Url))
                            throw new InvalidDataException("同一内容对象存在冲突定义。");
                        objects[chunk.Sha256] = chunk;
                        // The checked sum throws OverflowException instead of wrapping. Example:
                        // objects of 1,048,576 and 500 bytes need file.SizeBytes 1,049,076.
                        assembled = checked(assembled + chunk.SizeBytes);
                    }
                    // A file with no objects passes only when its size is 0.
                    if (assembled != file.SizeBytes) throw new InvalidDataException("文件分块长度与最终清单不一致。");
                }
            }
        }

        public static ContentDownloadPlan Create(ProductRoute route, IEnumerable<PlatformProductState> installed, string cacheRoot, CancellationToken token = default)
        {
            Validate(route);
            var plan = new ContentDownloadPlan();
            // Deduplicates objects by content hash, keeping the first occurrence; Validate has
            // already ensured that duplicates agree.
            Dictionary<string, ContentObject> needed = route.Components.Where(c => c.ArchiveType == Format)
                .SelectMany(c => c.Files).SelectMany(f => f.Objects)
                .GroupBy(o => o.Sha256, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToDictionary(o => o.Sha256, StringComparer.OrdinalIgnoreCase);
            foreach (ContentObject item in needed.Values)
            {
                token.ThrowIfCancellationRequested();
                string path = CachePath(cacheRoot, item);
                // Reads, hashes and inflates the whole packed file; on any failure the object just
                // stays unresolved.
                if (!IsCached(path, item, plan)) continue;
                // Packed sources leave Offset and Length at 0; they are read back through
                // CachePath.
                plan.sources[item.Sha256] = new Source { Path = path, Packed = true };
            }
            // If everything is cached, the installed directories are never scanned and Downloads
            // stays empty.
            if (plan.sources.Count == needed.Count) return plan;

            foreach (PlatformProductState state in installed)
            {
                // Each product's active and previous directories are scanned, skipping blanks and
                // case-insensitive duplicates.
                foreach (string root in new[] { state.ActiveVersionDirectory, state.PreviousVersionDirectory }
                    .Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (plan.sources.Count == needed.Count) return plan;
                    foreach (string file in SafeFiles(root, plan))
                    {
                        token.ThrowIfCancellationRequested();
                        if (plan.sources.Count == needed.Count) break;
                        // An unreadable file is skipped, but matches it yielded before the error
                        // stay recorded.
                        try
                        {
                            using FileStream input = File.OpenRead(InstallationIoPath.ForIo(file));
                            plan.PlanningSourceFilesOpened++;
                            byte[] buffer = new byte[BlockSize];
                            long offset = 0;
                            int count;
                            // ReadBlock fills the whole buffer unless at end of file, so each
                            // hashed block starts at a multiple of 1 MiB. A 2.5 MiB file gives
                            // blocks at 0, 1,048,576 and 2,097,152, the last 524,288 bytes long.
                            while ((count = ReadBlock(input, buffer)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                plan.PlanningSourceBytesRead += count;
                                string hash = Hash(buffer, count);
                                // Only the first location found for a hash is kept.
                                if (needed.TryGetValue(hash, out ContentObject item) && item.SizeBytes == count && !plan.sources.ContainsKey(hash))
                                {
                                    // Length stores the whole source file's length, so assembly
                                    // can detect that the file changed after planning.
                                    plan.sources[hash] = new Source { Path = file, Offset = offset, Length = input.Length };
                                }
                                offset += count;
                            }
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
            // Whatever no cache file or installed block supplied must be downloaded.
            plan.Downloads.AddRange(needed.Values.Where(item => !plan.sources.ContainsKey(item.Sha256)));
            return plan;
        }

        public void Assemble(ProductComponent component, string destination, string cacheRoot)
        {
            Assemble(component, destination, cacheRoot, null);
        }

        /// <summary>
        /// A null onlyRelativePath assembles every file; otherwise only the file whose path matches
        /// exactly (ordinal) is assembled.
        /// </summary>
        internal void Assemble(ProductComponent component, string destination, string cacheRoot, string onlyRelativePath)
        {
            using AssemblySources readers = new AssemblySources(this);
            byte[] copyBuffer = null;
            foreach (ProductComponentFile file in component.Files)
            {
                if (onlyRelativePath != null
                    && !string.Equals(file.Path, onlyRelativePath, StringComparison.Ordinal)) continue;
                var target = VerifiedComponentReuse.SafePath(destination, file.Path);
                // Tracks whether an earlier run of the body created the target. A repeated run
                // deletes the partial file first, because CreateNew fails if the file exists.
                bool created = false;
                InstallationFileRetry.Run(() =>
                {
                    if (created)
                    {
                        File.Delete(InstallationIoPath.ForIo(target));
                        created = false;
                    }
                    Directory.CreateDirectory(InstallationIoPath.ForIo(Path.GetDirectoryName(target)));
                    using FileStream output = new FileStream(InstallationIoPath.ForIo(target),
                        FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    created = true;
                    using SHA256 hash = SHA256.Create();
                    void Write(byte[] bytes, int count)
                    {
                        // Refuses to write past the declared size; a shortfall is caught by the
                        // final length check.
                        if (count > file.SizeBytes - output.Position)
                            throw new InvalidDataException("装配文件长度超出发布清单。");
                        output.Write(bytes, 0, count);
                        hash.TransformBlock(bytes, 0, count, null, 0);
                    }
                    // If a single installed file already has the exact layout, it is copied
                    // straight through instead of object by object.
                    bool whole = TryWholeFileSource(file, out Source source);
                    if (whole)
                    {
                        FileStream input = readers.Open(source);
                        // Source streams are shared and cached, so they may have been left at any
                        // position.
                        input.Position = 0;
                        copyBuffer = copyBuffer ?? new byte[BlockSize];
                        int count;
                        while ((count = input.Read(copyBuffer, 0, copyBuffer.Length)) != 0)
                            Write(copyBuffer, count);
                        // After the copy loop reaches end of file, Position equals the bytes read.
                        AssemblySourceBytesRead += input.Position;
                    }
                    else
                    {
                        foreach (ContentObject item in file.Objects)
                        {
                            // Each object is rehashed inside Read before it is written.
                            byte[] bytes = readers.Read(item, cacheRoot);
                            Write(bytes, bytes.Length);
                        }
                    }
                    output.Flush();
                    hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    // BitConverter gives uppercase hex, so the comparison ignores case.
                    string actual = BitConverter.ToString(hash.Hash).Replace("-", "");
                    if (output.Length != file.SizeBytes || !string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("装配文件最终长度或哈希错误。");
                    // Counted only after the copied file passes verification.
                    if (whole) WholeFilesCopied++;
                });
            }
        }

        /// <summary>
        /// Public check that does not update any plan counters.
        /// </summary>
        public static bool IsCached(string path, ContentObject item)
        {
            return IsCached(path, item, null);
        }

        /// <summary>
        /// Returns true only if the packed file inflates to exactly the expected size and content
        /// hash. Read and format errors give false.
        /// </summary>
        private static bool IsCached(string path, ContentObject item, ContentDownloadPlan plan)
        {
            try
            {
                byte[] bytes = ReadPacked(path, item, plan);
                return bytes.Length == item.SizeBytes && string.Equals(Hash(bytes, bytes.Length), item.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static byte[] ReadPacked(string path, ContentObject item, ContentDownloadPlan plan)
        {
            // Repeats Validate's bounds, so direct callers cannot cause oversized allocations.
            if (item.DownloadSizeBytes <= 0 || item.DownloadSizeBytes > BlockSize + 64 * 1024
                || item.SizeBytes <= 0 || item.SizeBytes > BlockSize)
                throw new InvalidDataException("内容对象长度无效。");
            // The path is rebuilt through SafePath from its own directory and file name.
            path = VerifiedComponentReuse.SafePath(Path.GetDirectoryName(path), Path.GetFileName(path));
            using (FileStream input = new FileStream(InstallationIoPath.ForIo(path),
                FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Checking the length before reading means a truncated or padded cache file is
                // rejected without being read.
                if (input.Length != item.DownloadSizeBytes)
                    throw new InvalidDataException("内容对象缺失或损坏，请重新核对下载计划。");
                if (plan != null) plan.PackedFilesOpened++;
                byte[] packed = ReadExact(input, checked((int)item.DownloadSizeBytes));
                if (plan != null) plan.PackedBytesRead += packed.Length;
                if (!string.Equals(Hash(packed, packed.Length), item.DownloadSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("内容对象缺失或损坏，请重新核对下载计划。");
                using MemoryStream source = new MemoryStream(packed, false);
                using DeflateStream inflate = new DeflateStream(source, CompressionMode.Decompress);
                byte[] bytes = ReadExact(inflate, checked((int)item.SizeBytes));
                // Any byte left after the declared size means the stream inflates to more than the
                // manifest says.
                if (inflate.ReadByte() != -1) throw new InvalidDataException("内容对象解压长度超限。");
                return bytes;
            }
        }

        /// <summary>
        /// Succeeds only when every object maps to the same unpacked file at consecutive offsets
        /// from 0, and that file's length equals the target size. Example: objects of 1 MiB, 1 MiB
        /// and 0.5 MiB found at 0, 1,048,576 and 2,097,152 in one 2,621,440-byte file.
        /// </summary>
        private bool TryWholeFileSource(ProductComponentFile file, out Source source)
        {
            source = null;
            long position = 0;
            foreach (ContentObject item in file.Objects)
            {
                if (!sources.TryGetValue(item.Sha256, out Source candidate)
                    || candidate.Packed || candidate.Offset != position || candidate.Length != file.SizeBytes
                    || (source != null && !string.Equals(source.Path, candidate.Path, StringComparison.OrdinalIgnoreCase)))
                    return false;
                if (source == null) source = candidate;
                position = checked(position + item.SizeBytes);
            }
            // A file with no objects never uses the whole-file path.
            return source != null && position == file.SizeBytes;
        }

        /// <summary>
        /// Unlike ReadBlock, a short read here is an error.
        /// </summary>
        private static byte[] ReadExact(Stream input, int count)
        {
            byte[] bytes = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = input.Read(bytes, offset, count - offset);
                if (read == 0) throw new InvalidDataException("内容对象长度不足。");
                offset += read;
            }
            return bytes;
        }

        /// <summary>
        /// Returns fewer than bytes.Length only at end of stream, and 0 when nothing is left.
        /// </summary>
        private static int ReadBlock(Stream input, byte[] bytes)
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                int read = input.Read(bytes, offset, bytes.Length - offset);
                if (read == 0) break;
                offset += read;
            }
            return offset;
        }

        /// <summary>
        /// Offset is the object's start within Path. Length is the whole file's length at planning
        /// time. Packed means Path is a cache file.
        /// </summary>
        private sealed class Source
        {
            public string Path = "";
            public long Offset, Length;
            public bool Packed;
        }

        /// <summary>
        /// Lives for one Assemble call and shares open source streams and recently decoded objects
        /// across all of its files.
        /// </summary>
        private sealed class AssemblySources : IDisposable
        {
            /// <summary>
            /// When the handle limit is reached, every cached stream is closed at once rather than
            /// only one.
            /// </summary>
            private const int MaximumHandles = 32;
            private const int MaximumDecodedObjects = 8;
            private readonly ContentDownloadPlan plan;
            private readonly Dictionary<string, FileStream> streams = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, byte[]> decoded = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            private readonly Queue<string> decodedOrder = new Queue<string>();
            internal AssemblySources(ContentDownloadPlan plan) { this.plan = plan; }
            internal FileStream Open(Source source)
            {
                // A reused stream is rechecked against the planned length each time it is
                // requested.
                if (streams.TryGetValue(source.Path, out FileStream existing))
                {
                    if (existing.Length != source.Length)
                        throw new InvalidDataException("复用文件在计划后长度已变化。");
                    return existing;
                }
                if (streams.Count == MaximumHandles) CloseStreams();
                string path = VerifiedComponentReuse.SafePath(Path.GetDirectoryName(source.Path), Path.GetFileName(source.Path));
                FileStream input = new FileStream(InstallationIoPath.ForIo(path), FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
                try
                {
                    // The path check is repeated once the handle is open, before its length is
                    // trusted.
                    VerifiedComponentReuse.SafePath(Path.GetDirectoryName(path), Path.GetFileName(path));
                    if (input.Length != source.Length)
                        throw new InvalidDataException("复用文件在计划后长度已变化。");
                    streams.Add(source.Path, input);
                    plan.AssemblySourceFilesOpened++;
                    return input;
                }
                catch { input.Dispose(); throw; }
            }
            internal byte[] Read(ContentObject item, string cacheRoot)
            {
                if (decoded.TryGetValue(item.Sha256, out byte[] bytes)) return bytes;
                // Objects without an unpacked source are read from the cache path, where they are
                // expected after download.
                if (plan.sources.TryGetValue(item.Sha256, out Source source) && !source.Packed)
                {
                    FileStream input = Open(source);
                    input.Position = source.Offset;
                    bytes = ReadExact(input, checked((int)item.SizeBytes));
                    plan.AssemblySourceBytesRead += bytes.Length;
                }
                else bytes = ReadPacked(CachePath(cacheRoot, item), item, plan);
                // Catches source files changed since planning; the whole-file copy is instead
                // caught by the final hash.
                if (bytes.Length != item.SizeBytes || !string.Equals(Hash(bytes, bytes.Length), item.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("复用文件在计划后变化，请重新核对下载计划；不会回退整包。");
                // First-in first-out eviction keeps at most 8 decoded objects, each up to 1 MiB.
                if (decoded.Count == MaximumDecodedObjects)
                    decoded.Remove(decodedOrder.Dequeue());
                decoded.Add(item.Sha256, bytes);
                decodedOrder.Enqueue(item.Sha256);
                return bytes;
            }
            private void CloseStreams()
            {
                foreach (FileStream input in streams.Values) input.Dispose();
                streams.Clear();
            }
            public void Dispose()
            {
                CloseStreams();
                decoded.Clear();
                decodedOrder.Clear();
            }
        }

        /// <summary>
        /// Lazy iterator: directories are read only as the caller consumes files, so Create's early
        /// break also stops the traversal.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string root, ContentDownloadPlan plan)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count != 0)
            {
                string directory = pending.Pop();
                string[] files, children;
                try
                {
                    // Directories that fail the path check or cannot be listed are skipped, along
                    // with everything beneath them.
                    VerifiedComponentReuse.SafePath(directory, ".", true);
                    if (!Directory.Exists(InstallationIoPath.ForIo(directory))) continue;
                    plan.PlanningDirectoriesEnumerated++;
                    files = Directory.GetFiles(InstallationIoPath.ForIo(directory));
                    children = Directory.GetDirectories(InstallationIoPath.ForIo(directory));
                }
                catch (IOException) { continue; }
                catch (InvalidDataException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (string file in files)
                {
                    bool safe;
                    // Each file name is checked against its directory; files that fail are
                    // skipped, not errors.
                    try { VerifiedComponentReuse.SafePath(directory, Path.GetFileName(file)); safe = true; }
                    catch (IOException) { safe = false; }
                    catch (InvalidDataException) { safe = false; }
                    catch (UnauthorizedAccessException) { safe = false; }
                    if (safe) yield return file;
                }
                // A stack gives depth-first order; later children are visited first.
                foreach (string child in children) pending.Push(child);
            }
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case.
        /// </summary>
        private static bool HashValid(string hash) => hash != null && hash.Length == 64 && hash.All(Uri.IsHexDigit);
        /// <summary>
        /// Returns lowercase hex; callers compare it ignoring case.
        /// </summary>
        private static string Hash(byte[] bytes, int count)
        {
            using SHA256 hash = SHA256.Create();
            return BitConverter.ToString(hash.ComputeHash(bytes, 0, count)).Replace("-", "").ToLowerInvariant();
        }
    }
}
