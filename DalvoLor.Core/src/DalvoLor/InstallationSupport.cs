/*
 * Helpers around product installation. They prune the download and update caches of files the
 * catalog no longer references, retry file actions that hit sharing or access errors, and add
 * extended-length prefixes to long paths. They also check free space and write access before
 * installing, and launch maintenance processes while mapping a declined elevation prompt to
 * cancellation. Other parts read and verify an installed release proof, falling back to the
 * current catalog when no proof exists, and persist the apps root setting. Every cache cleanup,
 * space check and proof read refuses to pass through reparse points.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalvoLor
{
	public static class InstallationCacheCleanup
	{
		/// <summary>
		/// Matches cached content: 64 hex characters, then .ygyobj or .ygypkg, optionally followed
		/// by .part for a partial download. Matching ignores case.
		/// </summary>
		private static readonly Regex ContentName = new Regex("^[a-f0-9]{64}\\.(ygyobj|ygypkg)(\\.part)?$", RegexOptions.IgnoreCase);

		/// <summary>
		/// Matches updater executables. Group 1 captures the three-part version, and the optional
		/// tail is a 32-hex .part suffix for a partial download.
		/// </summary>
		private static readonly Regex UpdateName = new Regex("^DalvoLor-(\\d+\\.\\d+\\.\\d+)-[a-f0-9]{16}\\.exe(?:\\.[a-f0-9]{32}\\.part)?$", RegexOptions.IgnoreCase);

		/// <summary>
		/// Returns the total bytes deleted. Content cleanup runs only when a catalog with a
		/// 64-character PolicySha256 is given. Update cleanup runs only when currentVersion parses.
		/// An unreferenced file is removed only once it is older than its cutoff.
		/// </summary>
		public static long Run(string downloadsRoot, string updatesRoot, SoftwareCatalog catalog, string currentVersion, DateTime utcNow, CancellationToken cancellationToken)
		{
			long num = 0L;
			if (catalog != null && catalog.PolicySha256.Length == 64)
			{
				// Names the catalog still needs: each component package as hash.ygypkg and each
				// file object as its download hash plus .ygyobj.
				HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (ProductComponent item in from p in catalog.Products
				from r in p.Routes
				from c in r.Components
				select c)
				{
					hashSet.Add(item.Sha256 + ".ygypkg");
					foreach (ContentObject item2 in item.Files.SelectMany((ProductComponentFile f) => f.Objects))
					{
						hashSet.Add(item2.DownloadSha256 + ".ygyobj");
					}
				}
				string[] array = Files(downloadsRoot);
				foreach (string text in array)
				{
					cancellationToken.ThrowIfCancellationRequested();
					string fileName = Path.GetFileName(text);
					if (!ContentName.IsMatch(fileName))
					{
						continue;
					}
					// Strips .part so a partial download of a still-referenced object is kept,
					// just like the finished file.
					string value = (fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ? fileName.Substring(0, fileName.Length - 5) : fileName);
					if (!hashSet.Contains(value))
					{
						// Unreferenced partial files expire after 7 days and finished ones after
						// 30. With utcNow on the 20th, a .part file written on the 12th is past
						// its cutoff.
						int num2 = ((!fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) ? (-30) : (-7));
						num += DeleteExpired(downloadsRoot, text, utcNow.AddDays(num2));
					}
				}
			}
			// An unparsable current version skips update cleanup but still returns the bytes
			// already freed from downloads.
			if (!Version.TryParse(currentVersion, out var current))
			{
				return num;
			}
			var array2 = (from item in Files(updatesRoot).Select((string path) => new
			{
				Path = path,
				Match = UpdateName.Match(Path.GetFileName(path))
			})
			where item.Match.Success
			select item).ToArray();
			// Highest completed update version below the running one. With current 2.0.0 and files
			// for 1.8.0, 1.9.0 and 2.0.0, this is 1.9.0, which survives; 1.8.0 becomes a candidate
			// and 2.0.0 is never touched.
			Version newestPrevious = (from item in array2
				where !item.Path.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
				select item.Match into item
				select (!Version.TryParse(item.Groups[1].Value, out var parsed)) ? ((Version)null) : parsed into version
				where version != null && version < current
				select version).OrderByDescending((Version version) => version).FirstOrDefault();
			foreach (var obj in array2)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (Version.TryParse(obj.Match.Groups[1].Value, out var fileVersion) && fileVersion < current)
				{
					bool flag = obj.Path.EndsWith(".part", StringComparison.OrdinalIgnoreCase);
					// Partial downloads below the current version are candidates even when they
					// share newestPrevious's version.
					if (flag || fileVersion != newestPrevious)
					{
						// A cutoff of utcNow lets a superseded completed installer go as soon as
						// its last write time is in the past. Partial files wait 7 days.
						num += DeleteExpired(updatesRoot, obj.Path, flag ? utcNow.AddDays(-7.0) : utcNow);
					}
				}
			}
			return num;
		}

		/// <summary>
		/// Lists top-level files only. A missing directory, a drive root, a reparse point on the
		/// path or any error Deferred accepts yields an empty list.
		/// </summary>
		private static string[] Files(string root)
		{
			try
			{
				CheckPath(root);
				return Directory.Exists(root) ? Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly) : Array.Empty<string>();
			}
			catch (Exception ex) when (Deferred(ex))
			{
				return Array.Empty<string>();
			}
		}

		/// <summary>
		/// Deletes one file and returns its length, or 0 when nothing was deleted. The file must
		/// sit directly in root; nested or outside paths are ignored. Files that are missing, newer
		/// than cutoff or read-only are left alone.
		/// </summary>
		private static long DeleteExpired(string root, string path, DateTime cutoff)
		{
			try
			{
				string text = Path.GetFullPath(path);
				if (!string.Equals(Path.GetDirectoryName(text), Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
				{
					return 0L;
				}
				CheckPath(text);
				FileInfo fileInfo = new FileInfo(text);
				if (!fileInfo.Exists || fileInfo.LastWriteTimeUtc >= cutoff || (fileInfo.Attributes & FileAttributes.ReadOnly) != 0)
				{
					return 0L;
				}
				long length = fileInfo.Length;
				// The exclusive share mode makes the open fail with IOException, caught below as
				// 0, if any other handle is open. Otherwise DeleteOnClose removes the file when
				// the stream is disposed.
				using (new FileStream(text, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
				{
				}
				// Length was read before the delete, so the count reflects what was freed.
				return length;
			}
			catch (Exception ex) when (Deferred(ex))
			{
				return 0L;
			}
		}

		/// <summary>
		/// Throws IOException when the path is a drive root, or when the path or any existing
		/// ancestor is a reparse point. Callers turn that into skipping the file or directory.
		/// </summary>
		private static void CheckPath(string path)
		{
			string path2 = Path.GetFullPath(path);
			if (string.Equals(path2.TrimEnd('\\', '/'), Path.GetPathRoot(path2).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("Cache cleanup cannot target a drive root.");
			}
			for (FileSystemInfo fileSystemInfo = new FileInfo(path2); fileSystemInfo != null; fileSystemInfo = Directory.GetParent(fileSystemInfo.FullName))
			{
				if (File.Exists(fileSystemInfo.FullName) || Directory.Exists(fileSystemInfo.FullName))
				{
					FileAttributes attributes = File.GetAttributes(fileSystemInfo.FullName);
					if ((attributes & FileAttributes.ReparsePoint) != 0)
					{
						throw new IOException("Cache cleanup skips reparse points.");
					}
				}
			}
		}

		/// <summary>
		/// Exception filter for the cleanup's file-system failures. Other exceptions, including
		/// cancellation from the token, propagate to the caller.
		/// </summary>
		private static bool Deferred(Exception error)
		{
			if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is SecurityException) && !(error is ArgumentException))
			{
				return error is NotSupportedException;
			}
			return true;
		}
	}
	internal static class InstallationFileRetry
	{
		/// <summary>
		/// Runs the action and retries transient failures after 200, 600 and 1200 ms. The fourth
		/// transient failure is no longer caught because num has reached 3, so it propagates, as
		/// does any non-transient error at once.
		/// </summary>
		internal static void Run(Action action)
		{
			int[] array = new int[3] { 200, 600, 1200 };
			int num = 0;
			while (true)
			{
				try
				{
					action();
					break;
				}
				catch (Exception ex) when (IsTransient(ex) && num < array.Length)
				{
					Thread.Sleep(array[num]);
				}
				num++;
			}
		}

		private static bool IsTransient(Exception error)
		{
			// The low 16 bits of HResult carry the Win32 code. 5 is access denied, 32 a sharing
			// violation and 33 a lock violation, and only these count as transient.
			int num = error.HResult & 0xFFFF;
			if (!(error is IOException) && !(error is UnauthorizedAccessException))
			{
				return false;
			}
			if (num != 5 && num != 32)
			{
				return num == 33;
			}
			return true;
		}
	}
	public static class InstallationIoPath
	{
		/// <summary>
		/// Adds the Windows extended-length prefix. Paths already prefixed return unchanged, and
		/// short paths return unchanged unless directoryTree is set. Paths of 248 or more
		/// characters get \\?\ prepended, and a UNC path \\server\share becomes
		/// \\?\UNC\server\share.
		/// </summary>
		public static string ForIo(string path, bool directoryTree = false)
		{
			string fullPath = Path.GetFullPath(path);
			if (fullPath.StartsWith("\\\\?\\", StringComparison.Ordinal))
			{
				return fullPath;
			}
			if (!directoryTree && fullPath.Length < 248)
			{
				return fullPath;
			}
			if (!fullPath.StartsWith("\\\\", StringComparison.Ordinal))
			{
				return "\\\\?\\" + fullPath;
			}
			return "\\\\?\\UNC\\" + fullPath.Substring(2);
		}
	}
	/// <summary>
	/// One space and access demand: bytes to be written under a directory and whether that
	/// directory must be probed for writing.
	/// </summary>
	public sealed class InstallationSpaceRequirement
	{
		public string DirectoryPath { get; }

		public long RequiredBytes { get; }

		public bool CheckWriteAccess { get; }

		public InstallationSpaceRequirement(string directoryPath, long requiredBytes, bool checkWriteAccess = true)
		{
			DirectoryPath = directoryPath;
			RequiredBytes = requiredBytes;
			CheckWriteAccess = checkWriteAccess;
		}
	}
	public static class InstallationPreflight
	{
		/// <summary>
		/// Extra 32 MiB that each volume must have free beyond the summed requirements.
		/// </summary>
		internal const long ReserveBytes = 33554432L;

		public static void Require(params InstallationSpaceRequirement[] requirements)
		{
			Require(requirements, (string volume) => new DriveInfo(volume).AvailableFreeSpace, ProbeWriteAccess);
		}

		/// <summary>
		/// Validates every requirement first, then checks free space per volume, then probes write
		/// access, so a space failure means no probe directory is created. Example: 100 MB and 50
		/// MB on C:\ must leave at least 150 MB plus 32 MiB free. The checked sum throws
		/// OverflowException rather than wrapping.
		/// </summary>
		internal static void Require(IReadOnlyList<InstallationSpaceRequirement> requirements, Func<string, long> availableBytes, Action<string> probe)
		{
			Dictionary<string, long> dictionary = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, bool> dictionary2 = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
			foreach (InstallationSpaceRequirement requirement in requirements)
			{
				if (requirement.RequiredBytes < 0)
				{
					throw new ArgumentOutOfRangeException("requirements");
				}
				string fullPath = Path.GetFullPath(requirement.DirectoryPath);
				// "." with allowRoot lets SafePath vet the directory itself for length and
				// placement.
				ValidatePath(fullPath, ".", allowRoot: true);
				string pathRoot = Path.GetPathRoot(fullPath);
				if (pathRoot == null)
				{
					throw Failure("path", "安装位置无效，请选择完整的本机目录。");
				}
				dictionary.TryGetValue(pathRoot, out var value);
				dictionary[pathRoot] = checked(value + requirement.RequiredBytes);
				dictionary2.TryGetValue(fullPath, out var value2);
				// A directory is probed once, and only if any requirement on it asked for write
				// checking.
				dictionary2[fullPath] = value2 || requirement.CheckWriteAccess;
			}
			foreach (KeyValuePair<string, long> item in dictionary)
			{
				long num = checked(item.Value + ReserveBytes);
				long num2;
				try
				{
					// ArgumentException and IOException from the free-space query are reported as
					// path failures, not space failures.
					num2 = availableBytes(item.Key);
				}
				catch (ArgumentException inner)
				{
					throw Failure("path", "安装磁盘不可用，请选择可用的本机目录后重试。", inner);
				}
				catch (IOException inner2)
				{
					throw Failure("path", "安装磁盘暂不可用，请检查磁盘连接后重试。", inner2);
				}
				if (num2 < num)
				{
					throw Failure("space", item.Key + " 磁盘空间不足：当前可用 " + FormatBytes(num2) + "，本次至少需要 " + FormatBytes(num) + "，还需释放 " + FormatBytes(num - num2) + "。释放空间后重试；原安装和已下载内容保留。");
				}
			}
			foreach (KeyValuePair<string, bool> item2 in dictionary2.Where((KeyValuePair<string, bool> item) => item.Value))
			{
				try
				{
					probe(item2.Key);
				}
				catch (UnauthorizedAccessException inner3)
				{
					throw Failure("permission", "无法写入安装或缓存目录，请检查目录权限后重试。", inner3);
				}
				catch (PathTooLongException inner4)
				{
					throw Failure("path", "安装路径过长，请选择更短的目录后重试。", inner4);
				}
			}
		}

		/// <summary>
		/// Checks the entry path against the destination and each component file against its
		/// component's target folder. Bad or over-long paths fail here before anything is written.
		/// </summary>
		public static void ValidatePayloadPaths(string destinationRoot, ProductRoute route, string entryRelativePath)
		{
			if (!string.IsNullOrWhiteSpace(entryRelativePath))
			{
				ValidatePath(destinationRoot, entryRelativePath);
			}
			foreach (ProductComponent component in route.Components)
			{
				string root = ValidatePath(destinationRoot, component.TargetRelativePath, allowRoot: true);
				foreach (ProductComponentFile file in component.Files)
				{
					ValidatePath(root, file.Path);
				}
			}
		}

		internal static string ValidatePath(string root, string relative, bool allowRoot = false)
		{
			// Any single segment over 255 characters is rejected up front, whether separated by /
			// or \.
			if (relative.Split('/', '\\').Any((string segment) => segment.Length > 255))
			{
				throw Failure("path", "安装文件名过长，请选择更短的文件路径后重试。");
			}
			try
			{
				return VerifiedComponentReuse.SafePath(root, relative, allowRoot);
			}
			catch (PathTooLongException inner)
			{
				throw Failure("path", "安装路径过长，请选择更短的目录后重试。", inner);
			}
			catch (InvalidDataException ex) when (ex.Message.Contains("过长"))
			{
				throw Failure("path", "安装路径过长，请选择更短的目录后重试。", ex);
			}
		}

		/// <summary>
		/// The Data key lets callers classify the failure as "path", "space" or "permission"
		/// without parsing the user-facing message.
		/// </summary>
		internal static IOException Failure(string kind, string message, Exception inner = null)
		{
			var ex = new IOException(message, inner);
			ex.Data["maintenanceFailureKind"] = kind;
			return ex;
		}

		/// <summary>
		/// Climbs to the nearest existing ancestor, failing if a file occupies a path segment, and
		/// rejects reparse points there. It then creates a uniquely named folder, writes one byte
		/// to a file inside and removes both in finally.
		/// </summary>
		private static void ProbeWriteAccess(string directory)
		{
			string text = directory;
			while (!Directory.Exists(InstallationIoPath.ForIo(text)))
			{
				if (File.Exists(InstallationIoPath.ForIo(text)))
				{
					throw Failure("path", "安装目录被同名文件占用，请选择其他目录后重试。");
				}
				text = Path.GetDirectoryName(text) ?? throw Failure("path", "安装目录不可用，请选择其他目录后重试。");
			}
			ManagedProductDataPaths.RequireNoReparse(InstallationIoPath.ForIo(text));
			// directoryTree forces the extended-length prefix, since the probe folder and its file
			// can push a path near the limit.
			string text2 = InstallationIoPath.ForIo(Path.Combine(text, ".ygy-write-check-" + Guid.NewGuid().ToString("N")), directoryTree: true);
			string path = Path.Combine(text2, "write.tmp");
			try
			{
				Directory.CreateDirectory(text2);
				using FileStream fileStream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
				fileStream.WriteByte(0);
			}
			finally
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
				if (Directory.Exists(text2))
				{
					Directory.Delete(text2, recursive: false);
				}
			}
		}

		/// <summary>
		/// Rounds up so the shortfall is never understated. 1,500,000 bytes is 1.43 MiB, and
		/// ceiling(14.3)/10 gives "1.5 MB"; below 1 MiB raw bytes are shown.
		/// </summary>
		private static string FormatBytes(long bytes)
		{
			if (bytes < 1073741824)
			{
				if (bytes < 1048576)
				{
					return bytes + " B";
				}
				return (Math.Ceiling((double)bytes / 1048576.0 * 10.0) / 10.0).ToString("0.#") + " MB";
			}
			return (Math.Ceiling((double)bytes / 1073741824.0 * 100.0) / 100.0).ToString("0.##") + " GB";
		}
	}
	public static class InstallationProcess
	{
		public static Process StartMaintenance(ProcessStartInfo start)
		{
			start = PlatformInstallationScope.ConfigureMaintenance(start, PlatformInstallationScope.IsCurrentUser);
			// Elevation counts as requested only with shell execution and the runas verb. The
			// route is system integration when the arguments require system maintenance.
			RecordPermissionRoute(PlatformInstallationScope.RequiresSystemMaintenance(start.Arguments) ? "system-integration" : "product-maintenance", start.UseShellExecute && string.Equals(start.Verb, "runas", StringComparison.OrdinalIgnoreCase));
			return StartElevated(start);
		}

		/// <summary>
		/// Logs only the four known reasons and ignores others. Logging failures are swallowed so
		/// they never block a launch.
		/// </summary>
		public static void RecordPermissionRoute(string reason, bool requestedElevation)
		{
			if (reason != "product-maintenance" && reason != "system-integration" && reason != "platform-installer" && reason != "prerequisite")
			{
				return;
			}
			try
			{
				string value = (PlatformInstallationScope.IsCurrentUser ? "current-user" : "system");
				PlatformDiagnosticLog.WriteUser("installation-permission-route", "launch", reason, "", null, "scope=" + value + ";reason=" + reason + ";requestedElevation=" + (requestedElevation ? "true" : "false"));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Win32 error 1223 means the elevation prompt was declined. It becomes
		/// OperationCanceledException so callers can treat it as a user cancel rather than a
		/// failure.
		/// </summary>
		public static Process StartElevated(ProcessStartInfo start)
		{
			try
			{
				return Process.Start(start) ?? throw new InvalidOperationException("无法启动安装维护程序。");
			}
			catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
			{
				throw new OperationCanceledException("管理员授权已取消，尚未启动安装维护程序；已下载的内容保留，可再次点击安装并允许授权。", ex);
			}
		}
	}
	public static class InstalledProductReleaseProof
	{
		/// <summary>
		/// Size cap for a release proof, both as file length and as UTF-8 byte count.
		/// </summary>
		private const int MaximumBytes = 33554432;

		public static string Read(PlatformStateStore store, PlatformProductState installed, CatalogSource trust, Func<string> readCurrentCatalog)
		{
			SoftwareProduct product;
			return ReadValidated(store, installed, trust, readCurrentCatalog, out product);
		}

		public static SoftwareProduct ReadProduct(PlatformStateStore store, PlatformProductState installed, CatalogSource trust, Func<string> readCurrentCatalog)
		{
			ReadValidated(store, installed, trust, readCurrentCatalog, out var product);
			return product;
		}

		private static string ReadValidated(PlatformStateStore store, PlatformProductState installed, CatalogSource trust, Func<string> readCurrentCatalog, out SoftwareProduct product)
		{
			if (store == null || installed == null || trust == null || readCurrentCatalog == null)
			{
				throw new ArgumentNullException("安装发布证明参数无效。");
			}
			// The release id must be exactly 64 hex characters. It is lowercased below so the
			// proof file name is stable whatever case was stored.
			if (installed.ReleaseId == null || installed.ReleaseId.Length != 64 || installed.ReleaseId.Any((char c) => !Uri.IsHexDigit(c)))
			{
				throw new InvalidDataException("安装发布标识无效，请修复软件。");
			}
			string path = VerifiedComponentReuse.SafePath(store.StateRoot, "release-proofs/" + installed.ReleaseId.ToLowerInvariant() + ".json");
			// Checked before opening and again once the file is open, so a link swapped in between
			// is also rejected.
			RejectReparse(path);
			FileStream fileStream;
			try
			{
				fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (FileNotFoundException)
			{
				// With no stored proof, the current catalog text from the delegate is verified
				// instead.
				return VerifyFallback(readCurrentCatalog, trust, installed, out product);
			}
			catch (DirectoryNotFoundException)
			{
				return VerifyFallback(readCurrentCatalog, trust, installed, out product);
			}
			using (fileStream)
			{
				RejectReparse(path);
				if (fileStream.Length <= 0 || fileStream.Length > MaximumBytes)
				{
					throw new InvalidDataException("安装发布证明大小无效，请修复软件。");
				}
				using StreamReader streamReader = new StreamReader(fileStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true, 4096, leaveOpen: true);
				string text = streamReader.ReadToEnd();
				product = Verify(text, trust, installed);
				return text;
			}
		}

		private static string VerifyFallback(Func<string> readCurrentCatalog, CatalogSource trust, PlatformProductState installed, out SoftwareProduct product)
		{
			string text = readCurrentCatalog();
			product = Verify(text, trust, installed);
			return text;
		}

		private static SoftwareProduct Verify(string envelope, CatalogSource trust, PlatformProductState installed)
		{
			if (string.IsNullOrEmpty(envelope) || Encoding.UTF8.GetByteCount(envelope) > MaximumBytes)
			{
				throw new InvalidDataException("软件发布证明大小无效，请修复软件。");
			}
			return ProductRollback.ReadPreviousProduct(envelope, trust, installed);
		}

		/// <summary>
		/// Walks from the file up through each parent. Entries that do not exist are skipped, and
		/// any existing reparse point throws.
		/// </summary>
		private static void RejectReparse(string path)
		{
			for (string text = path; !string.IsNullOrEmpty(text); text = Path.GetDirectoryName(text))
			{
				FileAttributes attributes;
				try
				{
					attributes = File.GetAttributes(text);
				}
				catch (FileNotFoundException)
				{
					continue;
				}
				catch (DirectoryNotFoundException)
				{
					continue;
				}
				if ((attributes & FileAttributes.ReparsePoint) != 0)
				{
					throw new InvalidDataException("安装发布证明路径不能经过链接。");
				}
			}
		}
	}
	public sealed class InstallLocationSettings
	{
		private sealed class SettingsDocument
		{
			public string AppsRoot { get; set; } = "";

		}

		private readonly string settingsPath;

		private readonly bool followPlatform;

		private readonly JavaScriptSerializer json = new JavaScriptSerializer();

		/// <summary>
		/// Only the parameterless form follows platform locations. An explicit path always reads
		/// that settings file.
		/// </summary>
		public InstallLocationSettings(string settingsPath = null)
		{
			this.settingsPath = settingsPath ?? PlatformLocations.SettingsPath;
			followPlatform = settingsPath == null;
		}

		/// <summary>
		/// In platform mode the stored file is ignored: standalone contexts use the platform apps
		/// root, others an Apps folder beside the executable. With an explicit settings path, a
		/// missing or unreadable file falls back to the platform apps root, which is returned
		/// unnormalized.
		/// </summary>
		public string LoadAppsRoot()
		{
			if (followPlatform)
			{
				return NormalizeAppsRoot(StandaloneProductContext.IsEnabled ? PlatformLocations.AppsRoot : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Apps"));
			}
			if (!File.Exists(settingsPath))
			{
				return PlatformLocations.AppsRoot;
			}
			try
			{
				string appsRoot = json.Deserialize<SettingsDocument>(File.ReadAllText(settingsPath, Encoding.UTF8))?.AppsRoot;
				return NormalizeAppsRoot(string.IsNullOrWhiteSpace(appsRoot) ? PlatformLocations.AppsRoot : appsRoot);
			}
			catch
			{
				return PlatformLocations.AppsRoot;
			}
		}

		/// <summary>
		/// Writes to a unique temp file, then swaps it in with File.Replace, or moves it when no
		/// settings file exists yet, so a failed write leaves the old settings intact.
		/// </summary>
		public void SaveAppsRoot(string path)
		{
			string text = NormalizeAppsRoot(path);
			Directory.CreateDirectory(Path.GetDirectoryName(settingsPath) ?? throw new InvalidDataException("设置文件目录无效。"));
			string text2 = settingsPath + ".tmp-" + Guid.NewGuid().ToString("N");
			File.WriteAllText(text2, json.Serialize(new SettingsDocument
			{
				AppsRoot = text
			}), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
			if (File.Exists(settingsPath))
			{
				File.Replace(text2, settingsPath, null, ignoreMetadataErrors: true);
			}
			else
			{
				File.Move(text2, settingsPath);
			}
		}

		/// <summary>
		/// Expands environment variables and trims trailing separators, so "%LOCALAPPDATA%\Apps\"
		/// becomes the expanded full path without the final slash. Relative paths, drive roots and
		/// existing reparse-point directories are rejected.
		/// </summary>
		public static string NormalizeAppsRoot(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new InvalidDataException("请选择软件安装位置。");
			}
			string text = Environment.ExpandEnvironmentVariables(path.Trim());
			if (!Path.IsPathRooted(text))
			{
				throw new InvalidDataException("软件安装位置必须使用完整路径。");
			}
			string fullPath = Path.GetFullPath(text).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string text2 = Path.GetPathRoot(fullPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if (string.IsNullOrWhiteSpace(fullPath) || string.Equals(fullPath, text2, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException("不能直接把磁盘根目录作为软件安装位置，请选择或新建一个文件夹。");
			}
			if (Directory.Exists(fullPath) && (new DirectoryInfo(fullPath).Attributes & FileAttributes.ReparsePoint) != 0)
			{
				throw new InvalidDataException("软件安装位置不能是重解析点或目录链接。");
			}
			return fullPath;
		}
	}
	/// <summary>
	/// Serializable manifest for an integrated install. Unset strings default to empty, HR models
	/// default to included and the edition to the x64 Windows 10/11 value.
	/// </summary>
	public sealed class IntegratedPhotoInstallManifest
	{
		public int SchemaVersion { get; set; }

		public string Kind { get; set; } = "";

		public string ProductVersion { get; set; } = "";

		public string ReleaseId { get; set; } = "";

		public string PolicySha256 { get; set; } = "";

		public bool IncludeHrModels { get; set; } = true;

		public string Edition { get; set; } = "win10-win11-x64";

		public string CdrVersion { get; set; } = "";

		public string CdrReleaseId { get; set; } = "";

		public List<IntegratedPhotoBundle> Bundles { get; set; } = new List<IntegratedPhotoBundle>();

	}
	/// <summary>
	/// One bundle entry in the manifest, with its path, identity, version, SHA-256 and size in
	/// bytes.
	/// </summary>
	public sealed class IntegratedPhotoBundle
	{
		public string Path { get; set; } = "";

		public string BundleId { get; set; } = "";

		public string Version { get; set; } = "";

		public string Sha256 { get; set; } = "";

		public long SizeBytes { get; set; }

	}
}
