using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.IO.Compression;


namespace SelreRio {
    sealed class Entry {
        public string Path, Guid, Asset, Meta;
    }

    sealed class FileWrite {
        public string Source, Target;
    }

    sealed class Plan {
        public string  Project, Package, Temp;
        public string  OldVersion, NewVersion;              // the version the project has now, and the one it gets
        public bool    HasSdk;
        public readonly List<FileWrite> Writes    = new List<FileWrite>();
        public readonly List<string>    Removals  = new List<string>();
        public readonly List<string>    Folders   = new List<string>();
        public HashSet<string> NewPaths;
        public string PackageJson, PackageMeta;
        public int    Added, Updated, Moved;

        /// <summary>
        /// A project that has the SDK but no known old version counts as a repair, the same as
        /// reinstalling the version it already has.
        /// </summary>
        public bool Repair => HasSdk && (OldVersion == null || OldVersion == NewVersion);
        // Only files count as leftovers, not .meta files.
        public int  Leftovers => Removals.Count(r => !r.EndsWith(".meta", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Without the SDK a plan is never older, whatever the two versions hold.
        /// </summary>
        public bool Older     => HasSdk && Engine.CompareVersions(NewVersion, OldVersion) < 0;
        /// <summary>
        /// Entries in Folders alone don't make work; only writes, removals or a non-null
        /// PackageJson do.
        /// </summary>
        public bool NothingToDo => Writes.Count == 0 && Removals.Count == 0 && PackageJson == null;
    }

    sealed class SdkPackage {
        public string Name, Zip, Version, Installed, Reason;  // Installed: the version the project has
        public bool   Needed;
        public readonly HashSet<string> Skip = new HashSet<string>();   // zip entries left out: paths too long
    }

    sealed class SdkPlan {
        public string  Project, Temp;
        public SdkKind Kind;
        public readonly List<SdkPackage> Packages = new List<SdkPackage>();
        public string  KindName => Kind == SdkKind.Avatars ? "avatar" : "world";
    }
