/*
 * Exercises Engine's update, undo and VRChat SDK jobs against throwaway Unity projects and
 * hand-built .unitypackage files. The builders nest: Project writes folders and files with
 * path-derived .meta guids, Tar lays out guid/pathname, guid/asset and guid/asset.meta entries,
 * Package gzips that tar to disk, and Download fills it with a fixed DORSARIX-SDK layout plus
 * extra assets. Project and Tar derive guids the same way, so a package asset lines up with the
 * project file at the same path. Snapshot compares whole project trees before and after a job, and
 * everything lives under one root removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SelreRio.Tests
{
    // Each test makes its own Unity project folders and .unitypackage files under one temp folder.
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Ends in a slash so that plain concatenation gives paths like
        /// Assets/DORSARIX-SDK/Editor/Menu.cs.
        /// </summary>
        const string Sdk = "Assets/DORSARIX-SDK/";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own fresh root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "selrerio-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Shared by Project and Package and bumped before use, so names run Project1, Package2 and
        /// so on and never collide within a test.
        /// </summary>
        int made;

        public void Dispose()
        {
            // Engine.Log is static, so it is reset here to keep any value from outliving this
            // test.
            Engine.Log = null;
            // DirectoryNotFoundException derives from IOException, so a root that was never
            // created is ignored too, as is a file still held open.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        // --- making projects and packages --------------------------------------------------

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // Unity's guid for a path in these tests: 32 lowercase hex digits.
        static string GuidOf(string path)
        {
            // 16 MD5 bytes at two hex digits each give 32 characters, and the same path always
            // gives the same guid.
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(path)).Select(b => b.ToString("x2")));
        }

        static string Meta(string guid) { return "fileFormatVersion: 2\nguid: " + guid + "\n"; }

        // A project with Assets, ProjectSettings and the given files ("path", "text" pairs); every
        // file under Assets gets its .meta.
        string Project(params string[] files)
        {
            // Arguments come in path/text pairs, so an odd count throws on files[i + 1].
            string project = Path.Combine(root, "Project" + ++made);
            Directory.CreateDirectory(Path.Combine(project, "Assets"));
            Directory.CreateDirectory(Path.Combine(project, "ProjectSettings"));
            for (int i = 0; i < files.Length; i += 2)
            {
                Write(Path.Combine(project, files[i]), files[i + 1]);
                // Only paths starting with the forward-slash "Assets/" get a .meta, so Temp and
                // Packages files stay bare.
                if (files[i].StartsWith("Assets/")) Write(Path.Combine(project, files[i] + ".meta"), Meta(GuidOf(files[i])));
            }
            return project;
        }

        static byte[] Zip(params string[] files)
        {
            var memory = new MemoryStream();
            // The archive must be disposed before ToArray, because the zip central directory is
            // written on dispose; MemoryStream.ToArray still works once the stream is closed.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                for (int i = 0; i < files.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(files[i]).Open())) w.Write(files[i + 1]);
            return memory.ToArray();
        }

        /// <summary>
        /// Fills only the fields these packages need: name at offset 0, size as 11 octal digits at
        /// 124 and type flag '0' (regular file) at 156, then data padded to whole 512-byte blocks.
        /// </summary>
        static void TarEntry(Stream tar, string name, byte[] data)
        {
            var header = new byte[512];
            Encoding.ASCII.GetBytes(name).CopyTo(header, 0);
            // A 10-byte body gives octal "12", padded to "00000000012".
            Encoding.ASCII.GetBytes(Convert.ToString(data.Length, 8).PadLeft(11, '0')).CopyTo(header, 124);
            header[156] = (byte)'0';
            tar.Write(header, 0, 512);
            tar.Write(data, 0, data.Length);
            // Padding for 10 bytes is (512 - 10) % 512 = 502; for exactly 512 bytes it is (512 -
            // 0) % 512 = 0, so no empty block is added.
            tar.Write(new byte[(512 - data.Length % 512) % 512], 0, (512 - data.Length % 512) % 512);
        }

        // The tar of a .unitypackage: a guid folder per asset (path, bytes); null bytes make a folder.
        static byte[] Tar(params object[] assets)
        {
            var tar = new MemoryStream();
            for (int i = 0; i < assets.Length; i += 2)
            {
                // The guid comes from the asset path, so it matches the .meta guid Project writes
                // for the same path.
                string path = (string)assets[i], guid = GuidOf(path);
                TarEntry(tar, guid + "/pathname", Encoding.UTF8.GetBytes(path));
                // With null bytes only pathname and asset.meta are written, so the entry stands
                // for a folder.
                if (assets[i + 1] != null) TarEntry(tar, guid + "/asset", (byte[])assets[i + 1]);
                TarEntry(tar, guid + "/asset.meta", Encoding.UTF8.GetBytes(Meta(guid)));
            }
            // Two zero blocks mark the end of the tar archive.
            tar.Write(new byte[1024], 0, 1024);
            return tar.ToArray();
        }

        string Package(byte[] tar)
        {
            // Packages sit directly in root, beside the project folders.
            string file = Path.Combine(root, "Package" + ++made + ".unitypackage");
            // Root may not exist yet when a package is built before any project.
            Directory.CreateDirectory(root);
            // Disposing the GZipStream flushes the compressed data and closes the file it owns.
            using (var gz = new GZipStream(File.Create(file), CompressionMode.Compress)) gz.Write(tar, 0, tar.Length);
            return file;
        }

        static byte[] Text(string text) { return Encoding.UTF8.GetBytes(text); }

        /// <summary>
        /// The version sits in this package.json.
        /// </summary>
        static byte[] SdkZip(string version) { return Zip("package.json", "{ \"name\": \"com.dorsarix.sdk\", \"version\": \"" + version + "\" }"); }

        static byte[] VrcZip(string name, string version)
        {
            // Runtime/Code.cs gives each VRChat package a file besides package.json, so an install
            // can be checked for missing files.
            return Zip("package.json", "{ \"name\": \"" + name + "\", \"version\": \"" + version + "\" }", "Runtime/Code.cs", "// " + name);
        }

        // A DORSARIX-SDK download of the given version, with the VRChat archives.
        string Download(string version, params object[] more)
        {
            // The version appears both in Menu.cs text and in the SDK zip, while the VRChat
            // archives stay at 3.5.0; extra assets from more go after the fixed ones.
            return Package(Tar(new object[] {
                Sdk + "Editor/Menu.cs", Text("// menu " + version),
                Sdk + "Runtime", null,
                Sdk + "Runtime/New.cs", Text("// new"),
                Sdk + "Art/Logo2.png", Text("logo"),
                Sdk + "PackageSources/com.dorsarix.sdk.zip", SdkZip(version),
                Sdk + "PackageSources/com.vrchat.base.zip", VrcZip("com.vrchat.base", "3.5.0"),
                Sdk + "PackageSources/com.vrchat.avatars.zip", VrcZip("com.vrchat.avatars", "3.5.0"),
                Sdk + "PackageSources/com.vrchat.worlds.zip", VrcZip("com.vrchat.worlds", "3.5.0"),
            }.Concat(more).ToArray()));
        }

        // A project with DORSARIX-SDK 1.0.0: a menu that changes, a code file that no longer ships,
        // and an old logo under the guid that the new version ships at Art/Logo2.png.
        string OldProject()
        {
            // Menu.cs differs from any download, Gone.cs is not shipped, and
            // Packages/com.dorsarix.sdk/package.json gives the 1.0.0 that the update test reads as
            // OldVersion.
            string project = Project(
                Sdk + "Editor/Menu.cs", "// menu 1.0.0",
                Sdk + "Editor/Gone.cs", "// gone",
                Sdk + "Art/Logo.png", "logo",
                "Packages/com.dorsarix.sdk/package.json", "{ \"version\": \"1.0.0\" }");
            // Replaces the .meta Project wrote with the guid of Logo2.png, so the package's
            // Logo2.png matches an existing file at another path; the update test counts this as
            // one move.
            Write(Path.Combine(project, Sdk + "Art/Logo.png.meta"), Meta(GuidOf(Sdk + "Art/Logo2.png")));
            return project;
        }

        // Every file of a project, outside the backups, with its text.
        static Dictionary<string, string> Snapshot(string project)
        {
            // Keys drop the project prefix, and the backups filter runs on the full path, so trees
            // taken before and after a job compare entry by entry.
            return Directory.GetFiles(project, "*", SearchOption.AllDirectories)
                .Where(f => !f.Contains("DORSARIX-Backups"))
                .ToDictionary(f => f.Substring(project.Length), File.ReadAllText);
        }

        /// <summary>
        /// Passes null as the last argument so no extra option is used.
        /// </summary>
        static Plan Analyze(string project, string package) { return Engine.Analyze(project, package, null); }
        /// <summary>
        /// The callback ignores both of its arguments.
        /// </summary>
        static string Apply(Plan plan) { return Engine.Apply(plan, (s, p) => { }); }

        static SdkPlan AnalyzeSdk(string project, string package, SdkKind kind) { return Engine.AnalyzeSdk(project, package, kind, null); }
        static string ApplySdk(SdkPlan plan) { return Engine.ApplySdk(plan, (s, p) => { }); }

        // --- one test a job ----------------------------------------------------------------

        [Fact]
        public void CheckingAProject()
        {
            // A folder that does not exist asks for a pick, while Assets without ProjectSettings
            // is not accepted as a Unity project.
            Assert.Equal("Pick your Unity project folder.", Engine.ProjectProblem(Path.Combine(root, "none")));
            string plain = Path.Combine(root, "Plain");
            Directory.CreateDirectory(Path.Combine(plain, "Assets"));
            Assert.StartsWith("That folder isn't a Unity project.", Engine.ProjectProblem(plain));
            // An unlocked Temp/UnityLockfile does not count as Unity having the project open.
            string project = Project("Temp/UnityLockfile", "");
            Assert.Null(Engine.ProjectProblem(project));
            // FileShare.None holds the lockfile exclusively, as a running editor would, for the
            // length of the using block.
            using (File.Open(Path.Combine(project, "Temp", "UnityLockfile"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.StartsWith("Unity has this project open.", Engine.ProjectProblem(project));
        }

        [Fact]
        public void UpdatingWritesTheNewVersionAndBacksUpWhatChanged()
        {
            string project = OldProject();
            Plan plan = Analyze(project, Download("1.2.0"));
            Assert.Equal("1.0.0", plan.OldVersion);
            Assert.Equal("1.2.0", plan.NewVersion);
            // The one move is the old Logo.png under the guid that now ships as Logo2.png.
            Assert.Equal(1, plan.Moved);
            // Apply returns the backup folder name, whose files folder keeps the old copies at
            // their project-relative paths.
            string backup = Apply(plan);

            Assert.Equal("// menu 1.2.0", File.ReadAllText(Path.Combine(project, Sdk + "Editor/Menu.cs")));
            Assert.Equal("// new", File.ReadAllText(Path.Combine(project, Sdk + "Runtime/New.cs")));
            Assert.True(File.Exists(Path.Combine(project, Sdk + "Art/Logo2.png")));
            Assert.False(File.Exists(Path.Combine(project, Sdk + "Editor/Gone.cs")));
            Assert.False(File.Exists(Path.Combine(project, Sdk + "Editor/Gone.cs.meta")));
            Assert.False(File.Exists(Path.Combine(project, Sdk + "Art/Logo.png")));
            Assert.Equal("1.2.0", Engine.InstalledVersion(project));
            string files = Path.Combine(project, "DORSARIX-Backups", backup, "files");
            Assert.Equal("// menu 1.0.0", File.ReadAllText(Path.Combine(files, Sdk + "Editor/Menu.cs")));
            Assert.Equal("// gone", File.ReadAllText(Path.Combine(files, Sdk + "Editor/Gone.cs")));
            Assert.True(File.Exists(Path.Combine(files, Sdk + "Art/Logo.png")));
            // Apply removes the temp folder that Analyze made.
            Assert.False(Directory.Exists(plan.Temp));
        }

        [Fact]
        public void UndoPutsTheProjectBackAsItWas()
        {
            string project = OldProject();
            Dictionary<string, string> before = Snapshot(project);
            Apply(Analyze(project, Download("1.2.0")));
            Assert.NotEqual(before, Snapshot(project));
            // Backup names start with the job, here "Update-".
            Assert.Equal("Update-", Engine.LastBackup(project).Substring(0, 7));

            Engine.Restore(project);
            Assert.Equal(before, Snapshot(project));
            // Runtime came in with the update as a folder-only entry, and undo must remove it even
            // though Snapshot only lists files.
            Assert.False(Directory.Exists(Path.Combine(project, Sdk + "Runtime")));
            // After a restore no backup remains, so the restore uses up the one it applied.
            Assert.Null(Engine.LastBackup(project));
        }

        [Fact]
        public void AddingTheVrchatSdkAndTakingItBackOut()
        {
            // Starts with a single dependency, so the trailing commas checked below show the
            // VRChat entries were placed ahead of com.unity.x.
            string project = Project("Packages/manifest.json", "{\n  \"dependencies\": {\n    \"com.unity.x\": \"1.0.0\"\n  }\n}\n");
            Dictionary<string, string> before = Snapshot(project);
            SdkPlan plan = AnalyzeSdk(project, Download("1.2.0"), SdkKind.Avatars);
            // With no VRChat package installed, every package in the plan is needed.
            Assert.All(plan.Packages, p => Assert.True(p.Needed));
            ApplySdk(plan);

            Assert.Contains("3.5.0", File.ReadAllText(Path.Combine(project, "Packages/com.vrchat.base/package.json")));
            Assert.True(File.Exists(Path.Combine(project, "Packages/com.vrchat.avatars/Runtime/Code.cs")));
            // Only base and the chosen kind are installed for Avatars, never worlds.
            Assert.False(Directory.Exists(Path.Combine(project, "Packages/com.vrchat.worlds")));
            string manifest = File.ReadAllText(Path.Combine(project, "Packages/manifest.json"));
            Assert.Contains("\"com.vrchat.base\": \"3.5.0\",", manifest);
            Assert.Contains("\"com.vrchat.avatars\": \"3.5.0\",", manifest);
            Assert.Contains("kind: Avatars", File.ReadAllText(Path.Combine(project, "ProjectSettings/DORSARIXProject.txt")));
            Assert.StartsWith("VRChat SDK for avatars 3.5.0.", Engine.SdkState(project));

            Engine.Restore(project);
            // Restore undoes the SDK job too, manifest and settings file included.
            Assert.Equal(before, Snapshot(project));
            Assert.False(Directory.Exists(Path.Combine(project, "Packages/com.vrchat.base")));
        }

        // --- the rules the jobs rest on ----------------------------------------------------

        [Fact]
        public void VersionsCompareByNumber()
        {
            // Parts compare as numbers, so 9 < 10 gives -1 where a string compare would say the
            // opposite.
            Assert.Equal(-1, Engine.CompareVersions("1.9.5", "1.10.0"));
            // A missing third part and the -beta suffix leave 1.2 equal to 1.2.0-beta.
            Assert.Equal(0, Engine.CompareVersions("1.2", "1.2.0-beta"));
            Assert.Equal(1, Engine.CompareVersions("2.0.0", "1.99.99"));
            // A part that is not a number makes the versions incomparable, shown by null.
            Assert.Null(Engine.CompareVersions("v1", "1.0.0"));
        }

        [Fact]
        public void DownloadsThatAreNoSdkOrOlderOrTheSameVersion()
        {
            string project = OldProject();
            // A package with nothing under the SDK folder is not accepted as an SDK download.
            string other = Package(Tar("Assets/Other/Editor/Menu.cs", Text("// other")));
            Assert.Throws<InvalidDataException>(() => Analyze(project, other));

            Plan older = Analyze(project, Download("0.9.0"));
            // Apply never runs on these plans, so Cleanup is called to release what Analyze set
            // up.
            Engine.Cleanup(older);
            Assert.True(older.Older);
            Assert.False(older.Repair);

            Plan same = Analyze(project, Download("1.0.0"));
            Engine.Cleanup(same);
            Assert.True(same.Repair);
            Assert.False(same.Older);
        }

        [Fact]
        public void ACutShortDownloadIsRefusedAndLeavesNoTempFolder()
        {
            // Temp folders present before the call, compared afterwards to show none was left
            // behind.
            string[] temps = Directory.GetDirectories(Path.GetTempPath(), "dorsarix-update-*");
            // Cut 100 bytes into the second entry's header.
            string cut = Package(Tar(Sdk + "Editor/Menu.cs", Text("// menu")).Take(1024 + 100).ToArray());
            IOException e = Assert.Throws<IOException>(() => Analyze(OldProject(), cut));
            Assert.Equal("The .unitypackage ends early. Is it fully downloaded?", e.Message);
            // The refused package leaves the list of temp folders exactly as it was.
            Assert.Equal(temps, Directory.GetDirectories(Path.GetTempPath(), "dorsarix-update-*"));
        }

        [Fact]
        public void AFailedUpdatePutsEveryFileBack()
        {
            string project = OldProject();
            Dictionary<string, string> before = Snapshot(project);
            // A file name longer than the file system allows fails after the other writes.
            Plan plan = Analyze(project, Download("1.2.0", Sdk + "Editor/" + new string('x', 300) + ".cs", Text("// long")));
            IOException e = Assert.Throws<IOException>(() => Apply(plan));
            // The failure message ends by saying the project was restored, and the snapshot below
            // confirms it.
            Assert.EndsWith("Everything was put back the way it was.", e.Message);
            Assert.Equal(before, Snapshot(project));
        }

        [Fact]
        public void TheOtherKindOfVrchatSdkIsRefused()
        {
            // A worlds install in Packages blocks asking for avatars.
            string project = Project("Packages/com.vrchat.worlds/package.json", "{ \"version\": \"3.5.0\" }");
            var e = Assert.Throws<InvalidOperationException>(() => AnalyzeSdk(project, Download("1.2.0"), SdkKind.Avatars));
            Assert.StartsWith("This project has the VRChat world SDK.", e.Message);
        }

        [Fact]
        public void AnInstalledVrchatPackageIsLeftAloneOrRepairedByItsVersion()
        {
            // base has an older version and no name; avatars has a package.json that matches the
            // download but no Runtime/Code.cs.
            string project = Project(
                "Packages/com.vrchat.base/package.json", "{ \"version\": \"3.4.0\" }",
                "Packages/com.vrchat.avatars/package.json", "{ \"name\": \"com.vrchat.avatars\", \"version\": \"3.5.0\" }");
            SdkPlan plan = AnalyzeSdk(project, Download("1.2.0"), SdkKind.Avatars);
            Engine.CleanupSdk(plan);
            // Packages[0] is base and Packages[1] avatars; base is left alone even though the
            // download carries 3.5.0.
            Assert.False(plan.Packages[0].Needed);
            Assert.Equal("3.4.0", plan.Packages[0].Installed);
            Assert.True(plan.Packages[1].Needed);
            // The one missing file is Runtime/Code.cs, since package.json matches the archive
            // text.
            Assert.StartsWith("1 file(s) missing or damaged", plan.Packages[1].Reason);
        }

        /// <summary>
        /// The self-pointing entry comes first in one case and last in the other, so both comma
        /// positions are covered.
        /// </summary>
        [Theory]
        [InlineData("{\n  \"dependencies\": {\n    \"com.vrchat.base\": \"file:com.vrchat.base\",\n    \"com.unity.x\": \"1.0.0\"\n  }\n}\n")]
        [InlineData("{\n  \"dependencies\": {\n    \"com.unity.x\": \"1.0.0\",\n    \"com.vrchat.base\": \"file:com.vrchat.base\"\n  }\n}\n")]
        public void ASelfPointingManifestEntryGoesWithItsComma(string manifest)
        {
            string project = Project("Packages/manifest.json", manifest);
            ApplySdk(AnalyzeSdk(project, Download("1.2.0"), SdkKind.Avatars));
            string text = File.ReadAllText(Path.Combine(project, "Packages/manifest.json"));
            // No comma may be left before a closing brace, in either order.
            Assert.DoesNotMatch(",\\s*}", text);
            // Exactly one base entry, at the archive's version.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "\"com.vrchat.base\": \"3.5.0\"").Cast<object>());
            Assert.DoesNotContain("file:", text);
        }
    }
}
