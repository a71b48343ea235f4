/*
 * Reads a .unitypackage (a gzipped tar) into a temporary folder, compares its assets with a Unity
 * project, and applies the differences. Every run keeps a backup plus a tab-separated changes.txt
 * that Restore replays to undo it. The SDK update calls Analyze first, which builds a Plan of
 * writes, removals, folders and manifest text, then Apply, which removes files before writing new
 * ones. The second path, AnalyzeSdk then ApplySdk, replaces whole folders under Packages from zip
 * archives inside the download, then edits manifest.json and a settings file. Both apply methods
 * write changes.txt in a finally block, call Restore when a step fails, and delete the temporary
 * folder their analysis made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelreRio
{
    // Updates a Unity project's DORSARIX-SDK from a newer .unitypackage.
    //
    //   1. Work out the whole plan first: what's new, what changed, and which files are
    //      SDK code that no longer ships or sit at an OLD path under the same guid.
    //
    //   2. Back up everything that is about to change into DORSARIX-Backups\Update-<date>\,
    //      so the update can be undone.
    //
    //   3. Unity must be closed: nothing starts while Temp\UnityLockfile is still held.
    internal static class Engine
    {
        // Longest path the ordinary Windows calls accept.
        const int MaxPath = 259;

        // SDK folders whose code is checked for files that no longer ship.
        static readonly string[] CodeFolders = { "Editor", "Runtime", "UI", "Tools", "PackageSources" };
        /// <summary>
        /// SDK subfolders whose .meta files the guid scan in Analyze skips, so nothing under them
        /// is ever queued for removal as an old copy of a renamed asset.
        /// </summary>
        static readonly string[] KeepFolders = { "Rips", "Rips~", "Import", "Cached", "Fbxs", "Shaders", "Packages" };
        /// <summary>
        /// Extensions that count as SDK code, compared case-insensitively. The "no longer ships"
        /// step in Analyze only removes files of these types, together with their .meta files.
        /// </summary>
        static readonly string[] CodeTypes = { ".cs", ".asmdef", ".asmref", ".dll", ".uss", ".uxml", ".tss", ".zip" };

        // Package folders that are skipped when their paths would be too long.
        static readonly string[] OptionalFolders = { "Samples~/", "Documentation~/", "Tests~/" };

        /// <summary>
        /// Receives (kind, text) pairs such as "info", "add", "remove", "error" or "ok". While it
        /// is null, Say drops every message.
        /// </summary>
        internal static Action<string, string> Log;

        // Whether a path has one of the code file types.
        static bool IsSdkCode(string rel)
        {
            // GetExtension keeps the dot, so "Foo.CS" gives ".CS" and still matches ".cs". A path
            // ending in .meta gives ".meta", which is not listed, so Analyze strips that suffix
            // before asking.
            string ext = Path.GetExtension(rel);
            return CodeTypes.Any(t => string.Equals(t, ext, StringComparison.OrdinalIgnoreCase));
        }

        // "1.0.91" vs "1.10.0": numeric on (major, minor, patch), never string order.
        internal static int? CompareVersions(string a, string b)
        {
            // Only the leading run of digits and dots is kept, so "1.2.3-beta" is read as "1.2.3".
            // Null, or text that does not start with a digit (such as "v1.0"), makes the result
            // null.
            Match ma = Regex.Match(a ?? "", @"^\d+(\.\d+)*");
            Match mb = Regex.Match(b ?? "", @"^\d+(\.\d+)*");
            if (!ma.Success || !mb.Success) return null;
            // A component too large for an int makes int.Parse throw here instead of returning
            // null.
            int[] x = ma.Value.Split('.').Select(int.Parse).ToArray();
            int[] y = mb.Value.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                // Missing components count as zero, so "1.2" equals "1.2.0". For "1.0.91" against
                // "1.10.0", the second components give 0 against 10, so the result is negative at
                // i = 1.
                int cx = i < x.Length ? x[i] : 0, cy = i < y.Length ? y[i] : 0;
                if (cx != cy) return cx.CompareTo(cy);
            }
            // Every component matched, so the two versions are equal.
            return 0;
        }

        /// <summary>
        /// Central log call. Every message in this class goes through it, so a null Log makes the
        /// engine silent.
        /// </summary>
        internal static void Say(string kind, string text)
        {
            if (Log != null) Log(kind, text);
        }

        // --- paths -------------------------------------------------------------------------

        internal static string Long(string path)
        {
            // The \\?\ prefix lifts the 260-character limit but turns off path normalising, so the
            // path is made full first; a prefixed path is returned unchanged. Mono has no such limit
            // and no prefix, so it gets the plain full path.
            return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path :
                (Path.DirectorySeparatorChar == '\\' ? @"\\?\" : "") + Path.GetFullPath(path);
        }

        /// <summary>
        /// Removes the four-character long-path prefix so that reported paths and Rel's substring
        /// work on the plain form. Any other path is returned as it is.
        /// </summary>
        static string Short(string path)
        {
            return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4) : path;
        }

        /// <summary>
        /// Both checks go through Long, so files and folders beyond the 260-character limit are
        /// still found.
        /// </summary>
        static bool FileThere(string path) { return File.Exists(Long(path)); }
        static bool FolderThere(string path) { return Directory.Exists(Long(path)); }

        // Relative to the project, paths always forward-slashed - that's how Unity stores them.
        static string Rel(string root, string full)
        {
            // The root is cut off by length, so it must match the start of the unprefixed path
            // exactly. For example, root "C:\P" and "\\?\C:\P\Assets\A.cs" give "Assets/A.cs".
            full = Short(full);
            return full.Substring(root.Length).TrimStart('\\', Path.DirectorySeparatorChar).Replace('\\', '/');
        }

        static string Full(string project, string rel)
        {
            // The reverse of Rel. "Assets/X/Y.cs" under "C:\P" becomes "C:\P\Assets\X\Y.cs".
            return Path.Combine(project, rel.Replace('/', '\\'));
        }

        // Whether a path resolves to somewhere below the given folder.
        static bool Inside(string root, string path)
        {
            // The trailing separator keeps "C:\A\Assets2" from counting as inside "C:\A\Assets".
            string folder = Path.GetFullPath(Short(root)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves "..", so "Assets/../x" is judged by where it lands. Case is
            // ignored, as Windows file names are.
            return Path.GetFullPath(Short(path)).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        // --- looking at the project --------------------------------------------------------

        // Everything under a folder, going past the 260-character path limit.
        static IEnumerable<string> Files(string folder, string pattern)
        {
            // An explicit stack walks the tree depth-first without recursion. Results come out in
            // no sorted order.
            var stack = new Stack<string>();
            stack.Push(Long(folder));
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] files = null, dirs = null;
                // A folder that can't be listed (no access, or deleted meanwhile) is skipped
                // without an error, so the result can be partial.
                try { files = Directory.GetFiles(dir, pattern); }
                catch (Exception) { }
                if (files != null)
                    foreach (string file in files)
                        yield return Short(file);
                try { dirs = Directory.GetDirectories(dir); }
                catch (Exception) { }
                if (dirs != null)
                    foreach (string d in dirs)
                        stack.Push(d);
            }
        }

        /// <summary>
        /// Yields every folder below the given one, but not the folder itself. A parent is always
        /// yielded before its children, which is why Apply sorts by length to work deepest-first.
        /// </summary>
        static IEnumerable<string> Dirs(string folder)
        {
            var stack = new Stack<string>();
            stack.Push(Long(folder));
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] dirs = null;
                try { dirs = Directory.GetDirectories(dir); }
                catch (Exception) { }
                if (dirs != null)
                    foreach (string d in dirs)
                    {
                        yield return Short(d);
                        stack.Push(d);
                    }
            }
        }

        // --- checking the project ----------------------------------------------------------

        // null when the folder is a Unity project, otherwise why it is not.
        internal static string ProjectProblem(string project)
        {
            // The checks run in this order, so the first problem found is the one reported. Null
            // means the project can be used.
            if (string.IsNullOrEmpty(project) || !Directory.Exists(project))
                return "Pick your Unity project folder.";
            if (!Directory.Exists(Path.Combine(project, "Assets")) ||
                !Directory.Exists(Path.Combine(project, "ProjectSettings")))
                return "That folder isn't a Unity project. Pick the folder that has Assets and ProjectSettings in it.";
            if (UnityOpen(project))
                return "Unity has this project open. Close Unity, then come back here.";
            return null;
        }

        // Unity holds Temp\UnityLockfile exclusively while the project is open.
        internal static bool UnityOpen(string project)
        {
            // No lockfile means Unity has never opened the project, or closed it and removed the
            // file.
            string lockfile = Path.Combine(project, "Temp", "UnityLockfile");
            if (!File.Exists(lockfile)) return false;
            try
            {
                // Opening with FileShare.None succeeds only when no other process holds the file;
                // the handle is closed at once. A lockfile deleted between the two calls raises
                // FileNotFoundException, an IOException, so it also counts as open.
                using (File.Open(lockfile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        internal static bool HasSdk(string project)
        {
            // The SDK counts as present when its Editor subfolder exists, whatever else is there.
            return Directory.Exists(Path.Combine(project, "Assets", "DORSARIX-SDK", "Editor"));
        }

        // The installed com.dorsarix.sdk version, or null when there is none to read.
        internal static string InstalledVersion(string project)
        {
            string manifest = Path.Combine(project, "Packages", "com.dorsarix.sdk", "package.json");
            if (!File.Exists(manifest)) return null;
            // No JSON parsing: the first "version" string value anywhere in the file is taken.
            Match m = Regex.Match(File.ReadAllText(manifest), "\"version\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        // --- the .unitypackage -------------------------------------------------------------

        // Stream.Read may return a short read, so fill whole blocks.
        static int ReadFull(Stream stream, byte[] buffer, int count)
        {
            // Loops until count bytes arrive or the stream ends. A result below count therefore
            // means the end was reached, and 0 means the stream was already at its end.
            int total = 0;
            while (total < count)
            {
                int n = stream.Read(buffer, total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        // A .unitypackage is a gzipped .tar holding, per asset: a guid folder with a `pathname`
        // (the asset's intended project path), the `asset`, and the `asset.meta`.
        static void Expand(string package, string dest, Action<string> status)
        {
            // One 512-byte tar header buffer, and a 1 MiB buffer for copying bodies and skipping
            // padding.
            var block = new byte[512];
            var copy = new byte[1 << 20];
            // Holds a long name read from an 'L' entry until the header it belongs to arrives.
            string nextName = null;
            // The compressed file size. The progress percent compares it with how far the
            // compressed stream has been read.
            long size = new FileInfo(package).Length;
            using (FileStream file = File.OpenRead(package))
            using (var gz = new GZipStream(file, CompressionMode.Decompress))
            {
                int lastPercent = -1;
                while (true)
                {
                    // A tar is whole 512-byte blocks: no bytes at all means the stream ended, so the
                    // loop stops without error; a header cut short, like a body that ends early
                    // below, means the download is incomplete and throws.
                    int header = ReadFull(gz, block, 512);
                    if (header == 0) break;
                    if (header < 512) throw new IOException("The .unitypackage ends early. Is it fully downloaded?");
                    bool empty = true;
                    // Only the start of the name field is checked. A block of zeros there is the
                    // tar end-of-archive marker, and reading stops at the first one.
                    for (int i = 0; i < 20; i++) if (block[i] != 0) { empty = false; break; }
                    if (empty) break;

                    // Standard ustar layout: name in bytes 0–99, size as octal text at 124, type
                    // flag at 156, and a path prefix at 345 that goes in front of the name.
                    string name = Encoding.UTF8.GetString(block, 0, 100).Split('\0')[0];
                    string prefix = Encoding.UTF8.GetString(block, 345, 155).Split('\0')[0];
                    if (prefix.Length > 0) name = prefix + "/" + name;
                    string sizeText = Encoding.ASCII.GetString(block, 124, 12).Split('\0')[0].Trim();
                    // The size is octal text, so "00000001750" is 1000 bytes. An empty field
                    // counts as no body.
                    long length = sizeText.Length > 0 ? Convert.ToInt64(sizeText, 8) : 0;
                    char type = (char)block[156];

                    // A pending long name replaces the header's name, which may have been cut to
                    // 100 bytes.
                    if (nextName != null) { name = nextName; nextName = null; }

                    // 'L' is a long name: the data is the real name of the NEXT entry.
                    Stream output = null;
                    MemoryStream buffered = null;
                    // Only long-name entries and regular files ('0', or '\0' from old tars) are
                    // kept. Folders and other types still have their bodies read, and then thrown
                    // away.
                    if (type == 'L') buffered = new MemoryStream();
                    else if (type == '0' || type == '\0')
                    {
                        // Leading dots and slashes are trimmed, so "./guid/asset" becomes
                        // "guid/asset" under dest.
                        string relative = name.TrimStart('.', '/');
                        string target = Path.Combine(dest, relative.Replace('/', '\\'));
                        // An entry that resolves outside dest is not written, but its body is
                        // still read below so the stream stays aligned.
                        if (Inside(dest, target))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // File.Create overwrites, so a repeated entry name keeps the last
                            // body.
                            output = File.Create(target);
                        }
                    }

                    // Every block is read, written or not - a skipped body would desync the tar.
                    try
                    {
                        long left = length;
                        while (left > 0)
                        {
                            int take = (int)Math.Min(left, copy.Length);
                            int got = ReadFull(gz, copy, take);
                            // The stream ended inside an entry body, so the archive is cut short.
                            if (got <= 0) throw new IOException("The .unitypackage ends early. Is it fully downloaded?");
                            if (output != null) output.Write(copy, 0, got);
                            else if (buffered != null) buffered.Write(copy, 0, got);
                            left -= got;
                        }
                    }
                    finally
                    {
                        // Closes the file even when a read throws, so the half-written file is not
                        // left open.
                        if (output != null) output.Dispose();
                    }

                    if (buffered != null)
                        nextName = Encoding.UTF8.GetString(buffered.ToArray()).Split('\0')[0];
                    // Bodies are padded to whole blocks. A 1000-byte body gives (512 − 488) % 512
                    // = 24 padding bytes, and a 1024-byte body gives 0.
                    long padding = (512 - length % 512) % 512;
                    if (padding > 0) ReadFull(gz, copy, (int)padding);

                    // The status callback runs only when the whole-number percent changes, not on
                    // every entry.
                    int percent = size > 0 ? (int)(file.Position * 100 / size) : 0;
                    if (status != null && percent != lastPercent)
                    {
                        lastPercent = percent;
                        status("Reading the new version... " + percent + "%");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the entry's text, or null when the zip is missing, the entry is absent, or the
        /// archive can't be read, so callers never see an exception from here.
        /// </summary>
        static string ReadZipEntry(string zipPath, string entryName)
        {
            if (zipPath == null || !File.Exists(zipPath)) return null;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveEntry entry = zip.GetEntry(entryName);
                    if (entry == null) return null;
                    using (var reader = new StreamReader(entry.Open()))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The same first-"version" match as InstalledVersion, but on text already in memory. Null
        /// text gives null.
        /// </summary>
        static string VersionIn(string json)
        {
            if (json == null) return null;
            Match m = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Gets true only when b exists and both files hold the same bytes. Differing lengths
        /// answer without hashing, and MD5 is used only as a content check.
        /// </summary>
        static bool Same(string a, string b)
        {
            if (!FileThere(b)) return false;
            var ia = new FileInfo(Long(a));
            var ib = new FileInfo(Long(b));
            if (ia.Length != ib.Length) return false;
            using (MD5 md5 = MD5.Create())
            {
                byte[] ha, hb;
                using (FileStream fa = File.OpenRead(Long(a))) ha = md5.ComputeHash(fa);
                using (FileStream fb = File.OpenRead(Long(b))) hb = md5.ComputeHash(fb);
                return ha.SequenceEqual(hb);
            }
        }

        // --- the plan ----------------------------------------------------------------------

        internal static Plan Analyze(string project, string package, Action<string> status)
        {
            // The trailing backslash is trimmed so every path built from Project has one form for
            // Rel's length cut and for Full.
            var plan = new Plan { Project = project.TrimEnd('\\'), Package = package };
            project = plan.Project;
            // Eight hex characters of a new guid give each run its own temporary folder.
            plan.Temp = Path.Combine(Path.GetTempPath(), "dorsarix-update-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(plan.Temp);
            try
            {
                // Whole megabytes by integer division, so a 700 KB package shows as 0 MB.
                Say("info", "Reading " + Path.GetFileName(package) + " (" + (new FileInfo(package).Length / (1 << 20)) + " MB)");
                Expand(package, plan.Temp, status);
                if (status != null) status("Comparing with your project...");

                var entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                // Each top-level folder holds one asset and is named by its guid. A folder without
                // a pathname file is ignored.
                foreach (string dir in Directory.GetDirectories(plan.Temp))
                {
                    string pathname = Path.Combine(dir, "pathname");
                    if (!File.Exists(pathname)) continue;
                    // Only the first line of pathname, trimmed, is used as the asset's project
                    // path.
                    string path = File.ReadAllText(pathname).Split('\n')[0].Trim();
                    // Assets outside Assets/, or whose path resolves outside it (for example
                    // through ".."), are never planned.
                    if (!path.StartsWith("Assets/", StringComparison.Ordinal)) continue;
                    if (!Inside(Path.Combine(project, "Assets"), Full(project, path))) continue;
                    string asset = Path.Combine(dir, "asset");
                    string meta = Path.Combine(dir, "asset.meta");
                    // Keys ignore case, so two assets whose paths differ only in case end up as
                    // one entry: the later one.
                    entries[path] = new Entry {
                        Path = path,
                        Guid = Path.GetFileName(dir),
                        Asset = File.Exists(asset) ? asset : null,
                        Meta = File.Exists(meta) ? meta : null,
                    };
                }
                // Any package with no file under Assets/DORSARIX-SDK/Editor/ is refused before
                // anything is planned.
                if (!entries.Keys.Any(k => k.StartsWith("Assets/DORSARIX-SDK/Editor/", StringComparison.Ordinal)))
                    throw new InvalidDataException("That .unitypackage isn't a DORSARIX-SDK download.");

                // The new version comes from package.json inside the bundled zip. Without that
                // zip, NewVersion stays null and the manifest step below does nothing.
                Entry zipEntry;
                entries.TryGetValue("Assets/DORSARIX-SDK/PackageSources/com.dorsarix.sdk.zip", out zipEntry);
                string upstreamJson = zipEntry != null ? ReadZipEntry(zipEntry.Asset, "package.json") : null;
                plan.NewVersion = VersionIn(upstreamJson);
                plan.OldVersion = InstalledVersion(project);
                plan.HasSdk = HasSdk(project);
                Say("info", "The download is DORSARIX-SDK " + (plan.NewVersion ?? "(no version number)") + ", " + entries.Count + " files");
                Say("info", "Your project has " + (plan.OldVersion != null ? "DORSARIX-SDK " + plan.OldVersion :
                    (plan.HasSdk ? "DORSARIX-SDK (version unknown)" : "no DORSARIX-SDK yet")));

                // 1. Every file in the download: new, or different from mine.
                foreach (Entry e in entries.Values)
                {
                    string target = Full(project, e.Path);
                    // Same returns false when the target is missing, so a missing file is always
                    // written and counted as added.
                    if (e.Asset != null)
                    {
                        if (!Same(e.Asset, target))
                        {
                            plan.Writes.Add(new FileWrite { Source = e.Asset, Target = e.Path });
                            // Added against Updated depends only on whether the target exists.
                            // Meta writes are never counted.
                            if (FileThere(target)) plan.Updated++; else plan.Added++;
                        }
                    }
                    else
                    {
                        // An asset with no bytes stands for a folder, which Apply creates after
                        // the writes.
                        plan.Folders.Add(e.Path);
                    }
                    // The .meta is compared on its own, so an unchanged asset whose guid or import
                    // settings changed gets only its meta written.
                    if (e.Meta != null && !Same(e.Meta, target + ".meta"))
                        plan.Writes.Add(new FileWrite { Source = e.Meta, Target = e.Path + ".meta" });
                }
                // Every shipped path, folders included. It is used by the leftover step below and
                // by Apply's empty-folder step.
                plan.NewPaths = new HashSet<string>(entries.Keys, StringComparer.OrdinalIgnoreCase);

                // 2. The new package.json, when it differs from the project's.
                string packageJson = Path.Combine(project, "Packages", "com.dorsarix.sdk", "package.json");
                if (upstreamJson != null)
                {
                    // Exact text comparison, so a difference in line endings alone also rewrites
                    // the manifest.
                    bool different = !File.Exists(packageJson) || File.ReadAllText(packageJson) != upstreamJson;
                    if (different) plan.PackageJson = upstreamJson;
                    // A meta is supplied only when the manifest will be written and the project
                    // has none. It stays null when the zip has no package.json.meta.
                    if (different && !File.Exists(packageJson + ".meta"))
                        plan.PackageMeta = ReadZipEntry(zipEntry.Asset, "package.json.meta");
                }

                // 3. Our SDK code that no longer ships: gone upstream, so they must go too,
                //    into the backup. Only code folders, never art or caches.
                string sdk = Path.Combine(project, "Assets", "DORSARIX-SDK");
                // Each file and its .meta are judged by the base path. For example,
                // "…/Editor/Old.cs.meta" gives "…/Editor/Old.cs": not shipped and a .cs, so both
                // files are queued as the walk reaches each one.
                foreach (string folder in CodeFolders)
                {
                    string dir = Path.Combine(sdk, folder);
                    if (!FolderThere(dir)) continue;
                    foreach (string file in Files(dir, "*"))
                    {
                        string rel = Rel(project, file);
                        string relBase = rel.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) ? rel.Substring(0, rel.Length - 5) : rel;
                        // The folder check keeps a folder's own .meta, whose base is a folder,
                        // from ever being removed here.
                        if (!plan.NewPaths.Contains(relBase) && IsSdkCode(relBase) && !FolderThere(Full(project, relBase)))
                            plan.Removals.Add(rel);
                    }
                }

                // 4. Leftovers by GUID: the same id at a path the new ship doesn't have is a
                //    rename - the OLD file and its meta must go. Only under Assets/.
                var byGuid = new Dictionary<string, string>();
                // Maps each shipped guid to its new path; folder entries are included.
                foreach (Entry e in entries.Values) byGuid[e.Guid] = e.Path;
                // Tracks what step 3 already queued, so nothing is listed for removal twice.
                var removed = new HashSet<string>(plan.Removals, StringComparer.OrdinalIgnoreCase);
                // The whole Assets tree is scanned, not just the SDK folder, because an old copy
                // of an SDK asset can sit anywhere.
                foreach (string metaFile in Files(Path.Combine(project, "Assets"), "*.meta"))
                {
                    string rel = Rel(project, metaFile);
                    if (KeepFolders.Any(k => rel.StartsWith("Assets/DORSARIX-SDK/" + k + "/", StringComparison.OrdinalIgnoreCase))) continue;
                    string text;
                    try { text = File.ReadAllText(Long(metaFile)); }
                    catch (Exception) { continue; }
                    // Reads the "guid:" line of the meta. Only 32 lowercase hex digits at the
                    // start of a line count.
                    Match m = Regex.Match(text, @"(?m)^guid:\s*([0-9a-f]{32})");
                    if (!m.Success) continue;
                    string path;
                    // Metas whose guid the download doesn't ship belong to other assets and are
                    // left alone.
                    if (!byGuid.TryGetValue(m.Groups[1].Value, out path)) continue;
                    string stale = rel.Substring(0, rel.Length - 5);
                    // The same path is the current copy, not a stale one. A stale path that is a
                    // folder is also kept.
                    if (string.Equals(path, stale, StringComparison.OrdinalIgnoreCase) || FolderThere(Full(project, stale))) continue;
                    // The old meta and its asset are each queued if they exist and aren't queued
                    // already. Moved is counted once per stale meta even when both were queued
                    // before.
                    foreach (string old in new string[] { rel, stale })
                        if (!removed.Contains(old) && FileThere(Full(project, old)))
                        {
                            removed.Add(old);
                            plan.Removals.Add(old);
                        }
                    plan.Moved++;
                }

                Say("info", "To do: " + plan.Added + " to add, " + plan.Updated + " to replace, " +
                    plan.Leftovers + " old leftover(s) to remove" + (plan.Moved > 0 ? ", " + plan.Moved + " old copies elsewhere" : "") );
                return plan;
            }
            catch
            {
                // Any failure removes the temporary folder. The bare throw keeps the original
                // exception and its stack.
                Cleanup(plan);
                throw;
            }
        }

        /// <summary>
        /// Best effort: a null plan or temp path does nothing, and errors from the delete are
        /// swallowed.
        /// </summary>
        internal static void Cleanup(Plan plan)
        {
            if (plan == null || plan.Temp == null) return;
            try { Directory.Delete(plan.Temp, true); }
            catch (Exception) { }
        }

        // --- doing it ----------------------------------------------------------------------

        internal static string Apply(Plan plan, Action<string, int> progress)
        {
            string project = plan.Project;
            // Zero-padded from year down to seconds, so ordinal sorting of the folder names is
            // time order, which LastBackup relies on.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string backup = Path.Combine(project, "DORSARIX-Backups", "Update-" + stamp);
            string backupFiles = Path.Combine(backup, "files");
            Directory.CreateDirectory(Long(backupFiles));
            var log = new List<string>();

            string sdk = Path.Combine(project, "Assets", "DORSARIX-SDK");
            // SDK folders that exist before the update. The finally block logs any others as
            // "addeddir" so Restore can remove them.
            var before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (FolderThere(sdk))
            {
                before.Add(Rel(project, sdk));
                foreach (string d in Dirs(sdk)) before.Add(Rel(project, d));
            }

            // Back up a file before changing it; return whether it existed.
            Func<string, bool> backUp = rel =>
            {
                string source = Full(project, rel);
                if (!FileThere(source)) return false;
                string keep = Full(backupFiles, rel);
                Directory.CreateDirectory(Long(Path.GetDirectoryName(keep)));
                File.Copy(Long(source), Long(keep), true);
                return true;
            };

            // The extra step keeps the final write below 100%. With 3 removals and 6 writes, total
            // is 10 and the last write reports 90 until "Finishing..." reports 100.
            int total = plan.Removals.Count + plan.Writes.Count + 1;
            int done = 0, added = 0, replaced = 0, removedCount = 0;
            Exception fault = null;
            DateTime began = DateTime.Now;
            Say("backup", "Anything changed is backed up in DORSARIX-Backups\\Update-" + stamp);
            try
            {
                // Leftovers first, so two paths can never hold the same .meta guid at once.
                foreach (string rel in plan.Removals)
                {
                    // The removal is logged only when a backup copy exists, because Restore copies
                    // it back from that copy.
                    if (backUp(rel)) log.Add("removed\t" + rel);
                    File.Delete(Long(Full(project, rel)));
                    // A .meta is removed alongside its asset, so only assets are shown and
                    // counted.
                    if (!rel.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                    {
                        Say("remove", rel);
                        removedCount++;
                    }
                    // progress is called without a null check, so callers must pass a callback.
                    progress("Removing old leftovers...", ++done * 100 / total);
                }

                foreach (FileWrite w in plan.Writes)
                {
                    // The log line is added before the copy, so a copy that fails half way is
                    // still undone: "replaced" restores the backup, and "added" deletes whatever
                    // got written.
                    bool isReplace = backUp(w.Target);
                    log.Add((isReplace ? "replaced\t" : "added\t") + w.Target);
                    string target = Full(project, w.Target);
                    Directory.CreateDirectory(Long(Path.GetDirectoryName(target)));
                    // Overwrites, since a replaced target is already in the backup.
                    File.Copy(Long(w.Source), Long(target), true);
                    if (!w.Target.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                    {
                        Say(isReplace ? "replace" : "add", w.Target);
                        if (isReplace) replaced++; else added++;
                    }
                    progress("Writing the new version...", ++done * 100 / total);
                }

                // An asset with no bytes of its own - Unity keeps it as a folder.
                foreach (string folder in plan.Folders)
                    Directory.CreateDirectory(Long(Full(project, folder)));

                // The package's new manifest.
                if (plan.PackageJson != null)
                {
                    // The package folder may be missing when the project never had the SDK
                    // manifest. It is then logged as "addeddir" so an undo can remove it once it
                    // is empty.
                    string pkg = Path.Combine(project, "Packages", "com.dorsarix.sdk");
                    if (!Directory.Exists(pkg))
                    {
                        Directory.CreateDirectory(pkg);
                        log.Add("addeddir\tPackages/com.dorsarix.sdk");
                    }
                    // Backed up first, so Restore can put the old manifest back, or delete it if
                    // it is new.
                    log.Add((backUp("Packages/com.dorsarix.sdk/package.json") ? "replaced" : "added") + "\tPackages/com.dorsarix.sdk/package.json");
                    File.WriteAllText(Path.Combine(pkg, "package.json"), plan.PackageJson);
                    Say("update", "Packages/com.dorsarix.sdk/package.json (version " + (plan.NewVersion ?? "?") + ")");
                    if (plan.PackageMeta != null)
                    {
                        // Logged as "added" because it is only written when no meta existed, so an
                        // undo deletes it.
                        log.Add("added\tPackages/com.dorsarix.sdk/package.json.meta");
                        File.WriteAllText(Path.Combine(pkg, "package.json.meta"), plan.PackageMeta);
                    }
                }

                // 5. Code folders left empty by the removals above.
                foreach (string folder in CodeFolders)
                {
                    string dir = Path.Combine(sdk, folder);
                    if (!FolderThere(dir)) continue;
                    // Deepest first, and listed before anything is deleted. When Editor/A/B is
                    // empty it is removed first, so Editor/A, which is shorter, is seen as empty
                    // later in the same pass.
                    foreach (string d in Dirs(dir).OrderByDescending(x => x.Length).ToList())
                    {
                        string rel = Rel(project, d);
                        if (Directory.EnumerateFileSystemEntries(Long(d)).Any()) continue;
                        // A folder that the download still ships is kept even when empty.
                        if (plan.NewPaths.Contains(rel)) continue;
                        Directory.Delete(Long(d));
                        Say("remove", rel + "/");
                        // The folder's .meta goes too, after a backup copy, so Unity does not keep
                        // a meta for a folder that is gone. Removed folders are not counted in
                        // removedCount.
                        if (backUp(rel + ".meta"))
                        {
                            log.Add("removed\t" + rel + ".meta");
                            File.Delete(Long(Full(project, rel + ".meta")));
                        }
                    }
                }
                progress("Finishing...", 100);
            }
            catch (Exception e)
            {
                // The fault is held until the finally block has written the log, because Restore
                // reads that log.
                fault = e;
            }
            finally
            {
                // Any SDK folder that wasn't in the before set was made by this update. The SDK
                // root itself counts when it didn't exist before.
                if (FolderThere(sdk))
                    foreach (string d in new string[] { sdk }.Concat(Dirs(sdk)))
                    {
                        string rel = Rel(project, d);
                        if (rel.Length > 0 && !before.Contains(rel)) log.Add("addeddir\t" + rel);
                    }
                // Written even after a failure. Its presence is what makes LastBackup find this
                // backup.
                File.WriteAllLines(Path.Combine(backup, "changes.txt"), log);
                Cleanup(plan);
            }

            if (fault != null)
            {
                Say("error", fault.Message);
                Say("warn", "Putting everything back the way it was...");
                // Restore picks the newest Update- folder, which is the one just written, so
                // exactly this run's changes are undone.
                Restore(project);
                // The original error stays as the inner exception.
                throw new IOException(fault.Message + " Everything was put back the way it was.", fault);
            }
            TimeSpan spent = DateTime.Now - began;
            Say("ok", "Done in " + spent.TotalSeconds.ToString("0.0") + " s: " + added + " added, " +
                replaced + " replaced, " + removedCount + " removed.");
            // The backup folder's name, relative to DORSARIX-Backups.
            return "Update-" + stamp;
        }

        // Undo the most recent update (also when it failed half way).
        internal static string LastBackup(string project)
        {
            string folder = Path.Combine(project, "DORSARIX-Backups");
            if (!Directory.Exists(folder)) return null;
            // The zero-padded stamp makes ordinal order time order. Folders renamed to "Undone-"
            // don't match the pattern, so an undone update is never chosen again.
            string backup = Directory.GetDirectories(folder, "Update-*")
                .OrderBy(d => d, StringComparer.Ordinal).LastOrDefault();
            // Only the newest Update- folder is considered. Without changes.txt the result is
            // null, even when older folders have one.
            if (backup == null || !File.Exists(Path.Combine(backup, "changes.txt"))) return null;
            return Path.GetFileName(backup);
        }

        internal static string Restore(string project)
        {
            string name = LastBackup(project);
            if (name == null) return "There's no update to undo in this project.";
            string folder = Path.Combine(project, "DORSARIX-Backups", name);
            // Lines are replayed in the order they were logged. Folder lines wait for the second
            // pass, after all files are back.
            string[] log = File.ReadAllLines(Path.Combine(folder, "changes.txt"));
            int put = 0, removed = 0;
            Say("restore", "Undoing " + name);
            foreach (string line in log)
            {
                string[] parts = line.Split('\t');
                // A malformed line, with no tab, is skipped.
                if (parts.Length < 2 || parts[0] == "addeddir") continue;
                string target = Full(project, parts[1]);
                // Files the update added are deleted. A missing one is skipped, for example when
                // the failure came before it was written.
                if (parts[0] == "added")
                {
                    if (FileThere(target))
                    {
                        File.Delete(Long(target));
                        removed++;
                        if (!parts[1].EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) Say("remove", parts[1]);
                    }
                }
                else
                {
                    string original = Full(Path.Combine(folder, "files"), parts[1]);
                    // A "removed" or "replaced" line without a backup copy is skipped instead of
                    // failing the whole undo.
                    if (!FileThere(original)) continue;
                    Directory.CreateDirectory(Long(Path.GetDirectoryName(target)));
                    File.Copy(Long(original), Long(target), true);
                    put++;
                    if (!parts[1].EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) Say("restore", parts[1]);
                }
            }
            // The folders the update created, deepest first - only when now empty.
            foreach (string folderRel in log.Where(l => l.StartsWith("addeddir\t", StringComparison.Ordinal))
                .Select(l => l.Substring(9)).OrderByDescending(l => l.Length))
            {
                string dir = Full(project, folderRel);
                if (FolderThere(dir) && !Directory.EnumerateFileSystemEntries(Long(dir)).Any())
                    Directory.Delete(Long(dir));
            }
            // The rename marks this backup as done, so the next undo goes to the update before it,
            // if any.
            Directory.Move(folder, Path.Combine(project, "DORSARIX-Backups", "Undone-" + name));
            string result = put + " file(s) put back and " + removed + " added file(s) removed.";
            Say("ok", "Undone: " + result);
            return result;
        }

        // --- the VRChat SDK (base + avatars or worlds) -------------------------------------

        static string PackageVersion(string project, string name)
        {
            // Null means the package has no package.json. "?" means the file exists but can't be
            // read or has no version, so callers can tell absent from unreadable.
            string file = Path.Combine(project, "Packages", name, "package.json");
            try { return File.Exists(file) ? (VersionIn(File.ReadAllText(file)) ?? "?") : null; }
            catch (Exception) { return "?"; }
        }

        // What, if anything, the VRChat SDK in this project needs.
        internal static string SdkState(string project)
        {
            // Checked in order: nothing at all, base only, kind without base, then a full install.
            // With both kinds present, the avatar version is reported.
            string baseVersion = PackageVersion(project, "com.vrchat.base");
            string worlds = PackageVersion(project, "com.vrchat.worlds");
            string avatars = PackageVersion(project, "com.vrchat.avatars");
            if (baseVersion == null && avatars == null && worlds == null)
                return "This project has no VRChat SDK. Add the avatar or world SDK.";
            if (avatars == null && worlds == null)
                return "Only the VRChat base SDK is here - the avatar or world part is missing. Add the one you need.";
            if (baseVersion == null)
                return "The VRChat base SDK is missing, so the " + (avatars != null ? "avatar" : "world") +
                       " SDK can't work. Repair it.";
            return "VRChat SDK " + (avatars != null ? "for avatars " + avatars : "for worlds " + worlds) +
                   ". Only use these if it's broken (errors about missing VRChat scripts).";
        }

        internal static SdkPlan AnalyzeSdk(string project, string package, SdkKind kind, Action<string> status)
        {
            var plan = new SdkPlan { Project = project.TrimEnd('\\'), Kind = kind };
            project = plan.Project;

            // A project has one kind of SDK: say so instead of adding the other beside it.
            string other = kind == SdkKind.Avatars ? "com.vrchat.worlds" : "com.vrchat.avatars";
            if (PackageVersion(project, other) != null)
                throw new InvalidOperationException("This project has the VRChat " +
                    (kind == SdkKind.Avatars ? "world" : "avatar") + " SDK. A VRChat project has one or " +
                    "the other, so the " + plan.KindName + " SDK can't be added here. Make a new " +
                    "project for " + (kind == SdkKind.Avatars ? "avatars." : "worlds."));

            // Its own temporary folder, removed by CleanupSdk on failure or after ApplySdk.
            plan.Temp = Path.Combine(Path.GetTempPath(), "dorsarix-sdk-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(plan.Temp);
            try
            {
                Expand(package, plan.Temp, status);
                if (status != null) status("Checking the VRChat SDK in your project...");

                // Index every archive in the package by name.
                var archives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Only zips under PackageSources/ are indexed. The key is the file name without
                // .zip, so ".../PackageSources/com.vrchat.base.zip" becomes "com.vrchat.base", and
                // a later zip with the same name replaces the earlier one.
                foreach (string dir in Directory.GetDirectories(plan.Temp))
                {
                    string pathname = Path.Combine(dir, "pathname");
                    string asset = Path.Combine(dir, "asset");
                    if (!File.Exists(pathname) || !File.Exists(asset)) continue;
                    string path = File.ReadAllText(pathname).Split('\n')[0].Trim();
                    if (!path.StartsWith("Assets/DORSARIX-SDK/PackageSources/", StringComparison.Ordinal) ||
                        !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                    archives[Path.GetFileNameWithoutExtension(path)] = asset;
                }

                // Base comes first, so plan.Packages, and therefore ApplySdk, handles the base
                // before the chosen kind.
                string[] wanted = { "com.vrchat.base", kind == SdkKind.Avatars ? "com.vrchat.avatars" : "com.vrchat.worlds" };
                foreach (string name in wanted)
                {
                    string zip;
                    if (!archives.TryGetValue(name, out zip))
                        throw new InvalidDataException("That .unitypackage doesn't have " + name + " in it. " +
                            "Use a full DORSARIX-SDK download.");
                    // Inspect can throw PathTooLongException; the catch below then removes the
                    // temporary folder before rethrowing.
                    SdkPackage p = Inspect(project, name, zip);
                    plan.Packages.Add(p);
                    Say(p.Needed ? "warn" : "info", name + " " + p.Version + ": " + p.Reason);
                }
                return plan;
            }
            catch
            {
                CleanupSdk(plan);
                throw;
            }
        }

        // Is this package's copy in the project complete and current?
        static SdkPackage Inspect(string project, string name, string zip)
        {
            // Version comes from the zip's own package.json and is null when it has none.
            var p = new SdkPackage { Name = name, Zip = zip, Version = VersionIn(ReadZipEntry(zip, "package.json")) };
            string folder = Path.Combine(project, "Packages", name);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // Directory entries, whose names end in "/", are left out, so only files are
                // counted and checked.
                List<ZipArchiveEntry> entries = archive.Entries
                    .Where(e => !e.FullName.EndsWith("/", StringComparison.Ordinal)).ToList();

                if (!FolderThere(folder))
                {
                    p.Needed = true;
                    p.Reason = "missing - it will be added";
                }
                else if (!FileThere(Path.Combine(folder, "package.json")))
                {
                    p.Needed = true;
                    p.Reason = "broken (no package.json) - it gets a fresh copy";
                }
                else
                {
                    p.Installed = PackageVersion(project, name);
                    // An exact string comparison: an installed copy that is older, newer or
                    // unreadable ("?") is not replaced, and Needed stays false.
                    if (p.Installed != p.Version)
                    {
                        p.Reason = "has " + p.Installed + " (this download has " + p.Version + "), so it's left alone";
                    }
                    else
                    {
                        // A file counts as damaged only by a size difference. Content with the
                        // same length is not compared.
                        int missing = entries.Count(e => {
                            string f = Path.Combine(folder, e.FullName.Replace('/', '\\'));
                            return !FileThere(f) || new FileInfo(Long(f)).Length != e.Length;
                        });
                        p.Needed = missing > 0;
                        p.Reason = missing > 0 ? missing + " file(s) missing or damaged - it gets a fresh copy"
                                               : "complete";
                    }
                }
                // Path lengths matter only for a package that will be extracted.
                if (!p.Needed) return p;

                foreach (ZipArchiveEntry entry in entries)
                {
                    // Measured without the long-path prefix, against Unity's limit. An entry
                    // making the path 270 characters long is skipped when it lies under one of the
                    // optional folders, and otherwise aborts the plan.
                    int length = Path.Combine(folder, entry.FullName.Replace('/', '\\')).Length;
                    if (length <= MaxPath) continue;
                    // Zip names use forward slashes, which is how OptionalFolders is written. The
                    // match is on the entry's leading folder and ignores case.
                    if (OptionalFolders.Any(f => entry.FullName.StartsWith(f, StringComparison.OrdinalIgnoreCase)))
                        p.Skip.Add(entry.FullName);
                    else
                        throw new PathTooLongException("This project's folder path is too long for Unity: " +
                            name + "'s deepest file would need a " + length + "-character path, and Windows allows " +
                            MaxPath + ". Move the project to a shorter folder (like C:\\VRChat\\" +
                            Path.GetFileName(project) + ") and run this again.");
                }
            }
            return p;
        }

        /// <summary>
        /// Same best-effort delete as Cleanup, for the SDK plan's temporary folder.
        /// </summary>
        internal static void CleanupSdk(SdkPlan plan)
        {
            if (plan == null || plan.Temp == null) return;
            try { Directory.Delete(plan.Temp, true); }
            catch (Exception) { }
        }

        internal static string ApplySdk(SdkPlan plan, Action<string, int> progress)
        {
            string project = plan.Project;
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // Named like Apply's backups, so LastBackup and Restore handle both kinds of run.
            string backup = Path.Combine(project, "DORSARIX-Backups", "Update-" + stamp);
            string backupFiles = Path.Combine(backup, "files");
            Directory.CreateDirectory(Long(backupFiles));
            var log = new List<string>();

            // Packages already complete, or left alone because of a version difference, are not
            // touched.
            List<SdkPackage> needed = plan.Packages.Where(p => p.Needed).ToList();
            Exception fault = null;
            try
            {
                // Counts every entry, directories and skipped files included, because each of them
                // advances the progress below.
                int total = 0, done = 0;
                foreach (SdkPackage p in needed)
                    using (ZipArchive a = ZipFile.OpenRead(p.Zip)) total += a.Entries.Count;

                foreach (SdkPackage p in needed)
                {
                    string rel = "Packages/" + p.Name;
                    string folder = Full(project, rel);
                    var before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The old copy is moved into the backup folder.
                    if (FolderThere(folder))
                    {
                        Say("backup", "The old " + p.Name + " goes into the backup");
                        string keep = Full(backupFiles, rel);
                        Directory.CreateDirectory(Long(Path.GetDirectoryName(keep)));
                        // The old copy is moved, not copied. The backup sits under the project, so
                        // it stays on the same drive, which Directory.Move needs.
                        Directory.Move(Long(folder), Long(keep));
                        foreach (string file in Files(keep, "*"))
                        {
                            string relFile = rel + "/" + Rel(keep, file);
                            before.Add(relFile);
                            // Every old file is logged as "removed", so an undo copies it back
                            // from the backup.
                            log.Add("removed\t" + relFile);
                        }
                    }
                    Directory.CreateDirectory(Long(folder));
                    // Logged so an undo removes this folder if the new files leave it empty.
                    log.Add("addeddir\t" + rel);

                    try
                    {
                        using (ZipArchive a = ZipFile.OpenRead(p.Zip))
                            foreach (ZipArchiveEntry entry in a.Entries)
                            {
                                // Progress advances before the skip checks. Math.Max keeps the
                                // divisor above zero, and the +1 holds the value under 100 until
                                // "Finishing...".
                                progress("Adding " + p.Name + "...", ++done * 100 / Math.Max(1, total+1));
                                if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                                if (p.Skip.Contains(entry.FullName)) continue;
                                string fileRel = rel + "/" + entry.FullName.TrimStart('/');
                                string target = Full(project, fileRel);
                                // An entry whose path resolves outside the package folder is not
                                // extracted.
                                if (!Inside(folder, target)) continue;
                                Directory.CreateDirectory(Long(Path.GetDirectoryName(target)));
                                entry.ExtractToFile(Long(target), true);
                                // A file that existed before is covered by its "removed" line.
                                // Only files new to the package are logged as "added", so an undo
                                // deletes them.
                                if (!before.Contains(fileRel)) log.Add("added\t" + fileRel);
                                if (!fileRel.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                                    Say(before.Contains(fileRel) ? "replace" : "add", fileRel);
                            }
                    }
                    finally
                    {
                        // Logged even when an entry fails, so Restore removes the folders made so far.
                        foreach (string d in Dirs(folder)) log.Add("addeddir\t" + Rel(project, d));
                    }
                }

                // The manifest and the kind file are changed only after every package is
                // extracted. Their failures also lead to the restore below.
                AddToManifest(project, needed, backupFiles, log);
                SetKind(project, plan.Kind, backupFiles, log);
                progress("Finishing...", 100);
                Say("ok", "The VRChat base and " + plan.KindName + " SDK are in place.");
            }
            catch (Exception e)
            {
                fault = e;
            }
            finally
            {
                // Written even when the first copy failed: Restore needs what changed so far.
                File.WriteAllLines(Path.Combine(backup, "changes.txt"), log);
                CleanupSdk(plan);
            }

            if (fault != null)
            {
                Say("error", fault.Message);
                Say("warn", "Putting everything back the way it was...");
                // Restore picks up the changes.txt just written in the finally block, because it
                // is the newest Update- folder.
                Restore(project);
                throw new IOException(fault.Message + " Everything was put back the way it was.", fault);
            }
            return "Update-" + stamp;
        }

        /// <summary>
        /// Logs "replaced" with a backup copy when the file exists, and "added" otherwise, so an
        /// undo either restores it or deletes it.
        /// </summary>
        static void BackUp(string project, string rel, string backupFiles, List<string> log)
        {
            string target = Full(project, rel);
            if (File.Exists(target))
            {
                string keep = Full(backupFiles, rel);
                Directory.CreateDirectory(Long(Path.GetDirectoryName(keep)));
                File.Copy(Long(target), Long(keep), true);
                log.Add("replaced\t" + rel);
            }
            else log.Add("added\t" + rel);
        }

        // manifest.json's dependencies block: remove an entry that points a package at
        // itself (with or without "file:"), then add the package's version if it isn't there.
        static void AddToManifest(string project, List<SdkPackage> packages, string backupFiles, List<string> log)
        {
            // A project with no manifest.json is left alone.
            string manifest = Path.Combine(project, "Packages", "manifest.json");
            if (!File.Exists(manifest)) return;
            string text = File.ReadAllText(manifest);
            string original = text;
            // Inserted lines use the file's own line ending, so Windows files keep CRLF.
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";
            // A package without a version can't be given a dependency entry and is skipped.
            foreach (SdkPackage p in packages.Where(p => !string.IsNullOrEmpty(p.Version)))
            {
                // Escaping keeps the dots in the name from matching any character in the pattern
                // below.
                string name = Regex.Escape(p.Name);
                // A self-pointing entry such as "com.vrchat.base": "file:com.vrchat.base" is
                // dropped along with its comma - the one after it, or, when it is the last in the
                // block, the one before it - before the version entry is added.
                text = Regex.Replace(text, "(,)?\\s*\"" + name + "\"\\s*:\\s*\"(?:file:)?" + name + "\"\\s*(?(1)(?=\\s*\\})|,?(?=\\s*[\"}]))",
                    string.Empty, RegexOptions.IgnoreCase);
                // An entry for the package already in the file, written with zero or one space
                // before the colon, is kept as it is, so a pinned version is not changed.
                if (text.Contains("\"" + p.Name + "\":") || text.Contains("\"" + p.Name + "\" :")) continue;
                // The new entry goes right after the opening brace of the first "dependencies"
                // object. A file without one is not changed for this package.
                Match m = Regex.Match(text, "\"dependencies\"\\s*:\\s*\\{");
                if (!m.Success) continue;
                // An empty block gets no trailing comma. `"dependencies": {}` becomes `{`, a new
                // line, `    "com.vrchat.base": "3.5.0"` and then `}`.
                bool empty = Regex.IsMatch(text.Substring(m.Index + m.Length), @"^\s*\}");
                text = text.Insert(m.Index + m.Length, nl + "    \"" + p.Name + "\": \"" + p.Version + "\"" +
                    (empty ? string.Empty : ","));
            }
            // Unchanged text means no write, no backup and no log line.
            if (text == original) return;
            // The backup and log come before the write, so a failed write can still be undone.
            BackUp(project, "Packages/manifest.json", backupFiles, log);
            File.WriteAllText(manifest, text);
            Say("update", "Packages/manifest.json");
        }

        // Records the project's kind in DORSARIX's setup file, replacing any earlier answer.
        static void SetKind(string project, SdkKind kind, string backupFiles, List<string> log)
        {
            string file = Path.Combine(project, "ProjectSettings", "DORSARIXProject.txt");
            // An existing file keeps every line except earlier "kind:" and "declined:" answers. A
            // new file starts with a single comment line.
            var lines = File.Exists(file)
                ? File.ReadAllLines(file).Where(l => !l.StartsWith("kind:", StringComparison.Ordinal) &&
                    !l.StartsWith("declined:", StringComparison.Ordinal)).ToList()
                : new List<string>
                {
                    "# DORSARIX-SDK setup choices for this project."
                };
            // The enum name is written, as in "kind: Avatars".
            lines.Add("kind: " + kind);
            // When the rebuilt lines match the file exactly, nothing is written or logged.
            if (File.Exists(file) && File.ReadAllLines(file).SequenceEqual(lines)) return;
            BackUp(project, "ProjectSettings/DORSARIXProject.txt", backupFiles, log);
            File.WriteAllLines(file, lines);
            Say("update", "ProjectSettings/DORSARIXProject.txt (a " + (kind == SdkKind.Avatars ? "avatar" : "world") + " project)");
        }
    }
}
