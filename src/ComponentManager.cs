/*
 * Builds a list of required components from the authenticated update manifest and installs any
 * that are missing or whose size or SHA-256 does not match on disk. GetVerifiedSnapshot parses and
 * checks the manifest once per instance, turning each entry into an absolute destination under the
 * application root, and caches that list. PendingCount and Ensure both walk the cached list
 * through VerifyExistingFile. VerifyExistingFile hashes files and remembers each result by length
 * and last-write time. Before any file is checked or written, PrepareSafeDestination creates the
 * parent directories one level at a time and rejects reparse points along the path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace VoiceChangerNative {
    // Validates and downloads the application components listed in the authenticated update manifest, which supplies each component's path, size, and SHA-256.
    public sealed class ComponentManager {
        /// <summary>
        /// Upper bound on entries; a manifest with zero entries or more than this many is rejected
        /// before any entry is parsed.
        /// </summary>
        private const int MaximumManifestFiles = 10000;
        // Remote manifests must remain bounded so a compromised update backend cannot make the client commit to an unbounded local download.
        private const long MaximumManifestBytes = 8L * 1024 * 1024 * 1024;
        /// <summary>
        /// Absolute, normalized installation root; every destination must resolve beneath it.
        /// </summary>
        private readonly string appRoot;
        /// <summary>
        /// The root with a trailing separator, so a prefix test on C:\App does not also match a
        /// sibling such as C:\AppData.
        /// </summary>
        private readonly string appRootPrefix;
        private readonly AuthClient client;
        /// <summary>
        /// Cached hashes keyed by absolute destination, case-insensitive to match how destinations
        /// are compared elsewhere; an entry counts only while the file's length and last-write
        /// ticks are unchanged.
        /// </summary>
        private readonly Dictionary<string, HashCacheEntry> hashCache = new Dictionary<string, HashCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first successful GetVerifiedSnapshot; after that it holds the same list
        /// for the lifetime of the instance.
        /// </summary>
        private List<ComponentFile> snapshot;

        // Stores the local installation root and verified backend manifest source.
        public ComponentManager(string root, AuthClient authClient) {
            if (string.IsNullOrEmpty(root)) { throw new ArgumentException("root"); }
            if (authClient == null) { throw new ArgumentNullException("authClient"); }
            // Normalizing here keeps the later StartsWith and Substring comparisons consistent
            // with paths produced by Path.GetFullPath.
            appRoot = Path.GetFullPath(root);
            appRootPrefix = AddDirectorySeparator(appRoot);
            client = authClient;
        }

        // Counts every component from the authenticated update manifest whose local hash does not match it.
        public int PendingCount() {
            int pending = 0;
            foreach (ComponentFile metadata in GetVerifiedSnapshot()) {
                if (!VerifyExistingFile(metadata)) { pending++; }
            }
            return pending;
        }

        // Downloads missing or invalid components from the backend-provided manifest and returns the number of bytes installed.
        public long Ensure(Progress onProgress) {
            List<ComponentFile> files = GetVerifiedSnapshot();
            long installed = 0;
            int index = 0;
            foreach (ComponentFile file in files) {
                index += 1;
                // Files already matching size and hash are skipped, so a repeated call after a
                // full install downloads nothing and returns 0.
                if (!VerifyExistingFile(file)) {
                    PrepareSafeDestination(file);
                    // Reports a zero-byte start before the transfer. Index is 1-based, so the
                    // third of five files reports index 3 and count 5.
                    if (onProgress != null) { onProgress(file.RelativePath, 0, file.Size, index, files.Count); }
                    client.DownloadFile(file.RelativePath, file.Size, file.Sha256, file.Destination, delegate(long done, long total) {
                        if (onProgress != null) { onProgress(file.RelativePath, done, total, index, files.Count); }
                    });
                    // Drops any cached hash so the check below rehashes the new bytes, even if the
                    // timestamp and length happen to equal the old entry.
                    hashCache.Remove(file.Destination);
                    if (!VerifyExistingFile(file)) { throw new InvalidOperationException(Localization.T("组件落盘后的校验失败。", "Component verification failed after installation.")); }
                    // Adds the manifest size rather than a measured count; the verification just
                    // above has already confirmed the two are equal.
                    installed += file.Size;
                }
            }
            return installed;
        }

        // Converts the authenticated manifest into absolute destinations and keeps that exact verified list.
        private List<ComponentFile> GetVerifiedSnapshot() {
            // Later calls reuse this list without contacting the backend again, so a manifest
            // change is only seen by a new instance.
            if (snapshot != null) { return snapshot; }
            Dictionary<string, object> manifest = client.GetVerifiedManifest();
            object rawFiles;
            if (manifest == null || !manifest.TryGetValue("files", out rawFiles)) { throw new InvalidOperationException(Localization.T("更新清单无效。", "The update manifest is invalid.")); }
            object[] entries = rawFiles as object[];
            if (entries == null || entries.Length == 0 || entries.Length > MaximumManifestFiles) { throw new InvalidOperationException(Localization.T("更新清单文件数量无效。", "The update manifest has an invalid file count.")); }
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<ComponentFile> result = new List<ComponentFile>();
            long totalBytes = 0;
            foreach (object item in entries) {
                Dictionary<string, object> entry = item as Dictionary<string, object>;
                if (entry == null) { throw new InvalidOperationException(Localization.T("更新清单条目无效。", "The update manifest contains an invalid entry.")); }
                string relative = ReadString(entry, "path");
                string sha = NormalizeSha256(ReadString(entry, "sha256"));
                long size = ReadSize(entry, "size");
                string destination = ResolveDestination(relative);
                // Duplicates are detected case-insensitively, so "bin/a.dll" and "Bin/A.dll" count
                // as the same path. Destination resolution runs first, so an unsafe path is
                // reported before a duplicate.
                if (!seen.Add(relative)) { throw new InvalidOperationException(Localization.T("更新清单包含重复路径。", "The update manifest contains a duplicate path.")); }
                // Caps each file at 4 GiB and the total at 8 GiB. Subtracting instead of adding
                // avoids overflow. Example: with 6 GiB accumulated and a 3 GiB entry, 8 − 3 = 5
                // GiB, and since 6 > 5 the entry is rejected.
                if (size > 4L * 1024 * 1024 * 1024 || totalBytes > MaximumManifestBytes - size) {
                    throw new InvalidOperationException(Localization.T("更新清单组件大小超出允许范围。", "The update manifest exceeds the allowed component size limit."));
                }
                totalBytes += size;
                result.Add(new ComponentFile { RelativePath = relative, Destination = destination, Size = size, Sha256 = sha });
            }
            snapshot = result;
            return snapshot;
        }

        // Reads a required manifest string instead of accepting KeyNotFoundException.
        private static string ReadString(Dictionary<string, object> entry, string key) {
            object value;
            if (!entry.TryGetValue(key, out value) || value == null) { throw new InvalidOperationException(Localization.T("更新清单条目缺少必要字段。", "An update manifest entry is missing a required field.")); }
            // Non-string values such as numbers are converted to their string form rather than
            // rejected.
            string result = Convert.ToString(value);
            if (string.IsNullOrEmpty(result)) { throw new InvalidOperationException(Localization.T("更新清单条目字段无效。", "An update manifest entry has an invalid field.")); }
            return result;
        }

        // Reads a non-negative byte count from the update manifest.
        private static long ReadSize(Dictionary<string, object> entry, string key) {
            object value;
            if (!entry.TryGetValue(key, out value) || value == null) { throw new InvalidOperationException(Localization.T("更新清单条目缺少必要字段。", "An update manifest entry is missing a required field.")); }
            try {
                long result = Convert.ToInt64(value);
                // A negative count goes through the overflow handler so that every bad size
                // produces the same error message.
                if (result < 0) { throw new OverflowException(); }
                return result;
            } catch (FormatException) {
                throw new InvalidOperationException(Localization.T("更新清单文件大小无效。", "An update manifest file size is invalid."));
            } catch (InvalidCastException) {
                throw new InvalidOperationException(Localization.T("更新清单文件大小无效。", "An update manifest file size is invalid."));
            } catch (OverflowException) {
                throw new InvalidOperationException(Localization.T("更新清单文件大小无效。", "An update manifest file size is invalid."));
            }
        }

        // Normalizes a component checksum and rejects non-SHA-256 values.
        private static string NormalizeSha256(string value) {
            if (value.Length != 64) { throw new InvalidOperationException(Localization.T("更新清单校验值无效。", "An update manifest checksum is invalid.")); }
            foreach (char c in value) {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) { throw new InvalidOperationException(Localization.T("更新清单校验值无效。", "An update manifest checksum is invalid.")); }
            }
            // Lowercasing matches the lowercase hex produced in VerifyExistingFile, which allows
            // the ordinal comparison there.
            return value.ToLowerInvariant();
        }

        // Resolves a manifest path inside the application root.
        private string ResolveDestination(string relative) {
            if (!IsStrictRelativePath(relative)) { throw new InvalidOperationException(Localization.T("更新清单包含不安全的路径。", "The update manifest contains an unsafe path.")); }
            // Manifest paths use forward slashes; converting them to the platform separator before
            // combining keeps GetFullPath's result under the root for paths that passed the strict
            // check.
            string combined = Path.GetFullPath(Path.Combine(appRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // A second containment check after full-path normalization, independent of the
            // syntactic rules in IsStrictRelativePath.
            if (!combined.StartsWith(appRootPrefix, StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException(Localization.T("更新清单路径越出了组件目录。", "An update manifest path escapes the component directory.")); }
            return combined;
        }

        // Accepts only normal forward-slash relative component paths.
        private static bool IsStrictRelativePath(string value) {
            // Rejects empty or overlong paths, leading slashes, backslashes and empty segments
            // before the per-segment checks run.
            if (string.IsNullOrEmpty(value) || value.Length > 240 || value[0] == '/' || value.IndexOf('\\') >= 0 || value.IndexOf("//", StringComparison.Ordinal) >= 0) { return false; }
            foreach (string part in value.Split('/')) {
                if (string.IsNullOrEmpty(part) || part == "." || part == "..") { return false; }
                // Segments ending in a dot or a space are refused because Windows file APIs trim
                // them, which would make two different manifest names land on one file.
                if (part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) { return false; }
                // Reserved device names are matched on the text before the first dot. "COM1.dll"
                // yields "COM1" and is rejected, while "COM10.dll" yields "COM10", five
                // characters, and passes.
                string device = part.Split('.')[0].ToUpperInvariant();
                if (device == "CON" || device == "PRN" || device == "AUX" || device == "NUL" ||
                    (device.Length == 4 && (device.StartsWith("COM", StringComparison.Ordinal) || device.StartsWith("LPT", StringComparison.Ordinal)) && device[3] >= '1' && device[3] <= '9')) {
                    return false;
                }
                foreach (char ch in part) {
                    if (char.IsControl(ch) || Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0) { return false; }
                }
            }
            return true;
        }

        // Confirms size and SHA-256 for an existing component file.
        private bool VerifyExistingFile(ComponentFile file) {
            // Runs the directory preparation even for a check, so a call to PendingCount can
            // create directories and can throw on a reparse point.
            PrepareSafeDestination(file);
            if (!File.Exists(file.Destination)) { return false; }
            FileInfo info = new FileInfo(file.Destination);
            if (info.Length != file.Size) { return false; }
            HashCacheEntry cached;
            // A cache hit needs the same path, length and last-write ticks as when the hash was
            // computed; otherwise the file is rehashed in full.
            if (hashCache.TryGetValue(file.Destination, out cached) && cached.Length == info.Length && cached.LastWriteTicks == info.LastWriteTimeUtc.Ticks) {
                return string.Equals(cached.Sha256, file.Sha256, StringComparison.Ordinal);
            }
            string actual;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(file.Destination, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // BitConverter gives "AB-CD-…"; removing the dashes and lowercasing produces 64
                // lowercase hex characters, comparable to the normalized manifest value.
                actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            // The actual hash is cached even on a mismatch, so an unchanged wrong file is not
            // rehashed on the next check.
            hashCache[file.Destination] = new HashCacheEntry { Length = info.Length, LastWriteTicks = info.LastWriteTimeUtc.Ticks, Sha256 = actual };
            return string.Equals(actual, file.Sha256, StringComparison.Ordinal);
        }

        // Creates each destination directory under appRoot and rejects reparse-point directories or files.
        private void PrepareSafeDestination(ComponentFile file) {
            EnsureDirectoryNotReparse(appRoot);
            // Destinations are already known to lie under the root, so stripping the root leaves
            // only the intermediate folders. Example: root C:\App and destination C:\App\bin\x.dll
            // give the suffix "bin".
            string current = Path.GetDirectoryName(file.Destination); string root = appRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string suffix = current.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // An empty suffix means the file sits directly in the root, and only the root check
            // above applies.
            if (suffix.Length > 0) {
                string directory = appRoot;
                // Walking one level at a time checks each folder right after it exists, so a link
                // placed at any intermediate level is caught before deeper folders are created
                // through it.
                foreach (string part in suffix.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) {
                    directory = Path.Combine(directory, part);
                    if (!Directory.Exists(directory)) { Directory.CreateDirectory(directory); }
                    EnsureDirectoryNotReparse(directory);
                }
            }
            // An existing file that is a reparse point is refused before it is hashed or
            // overwritten.
            if (File.Exists(file.Destination) && IsReparsePoint(file.Destination)) { throw new InvalidOperationException(Localization.T("组件目录包含不安全的重解析文件。", "The component directory contains an unsafe reparse-point file.")); }
        }

        // Creates a directory and rejects reparse points, including symbolic links and junctions.
        private static void EnsureDirectoryNotReparse(string directory) {
            if (!Directory.Exists(directory)) { Directory.CreateDirectory(directory); }
            if (IsReparsePoint(directory)) { throw new InvalidOperationException(Localization.T("组件目录包含不安全的重解析目录。", "The component directory contains an unsafe reparse-point directory.")); }
        }

        // Detects Windows reparse points for a file-system path.
        private static bool IsReparsePoint(string path) {
            // Throws if the path does not exist, which is why callers check or create the path
            // first.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        // Adds a trailing directory separator for prefix path containment checks.
        private static string AddDirectorySeparator(string path) {
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) { return path; }
            return path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// One validated manifest entry: the original relative path sent to the backend, its
        /// absolute destination, the expected byte size and the lowercase hash.
        /// </summary>
        private sealed class ComponentFile {
            public string RelativePath;
            public string Destination;
            public long Size;
            public string Sha256;
        }

        /// <summary>
        /// Hash computed for a destination, plus the length and last-write ticks that must still
        /// match for the hash to be reused.
        /// </summary>
        private sealed class HashCacheEntry {
            public long Length;
            public long LastWriteTicks;
            public string Sha256;
        }

        // Reports component download progress.
        public delegate void Progress(string file, long doneBytes, long totalBytes, int fileIndex, int fileCount);
    }
}
