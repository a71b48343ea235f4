/*
 * A Windows Forms window where the user picks a Unity project folder and a downloaded
 * .unitypackage, then updates the SDK from it, undoes the last update, or adds the VRChat SDK for
 * avatars or worlds. Every button goes through Run, which checks the project first, reports any
 * exception and then refreshes the state text. The update and SDK jobs go analyze, ask, then apply
 * or clean up, so each plan the Engine returns is handed back either to Apply/ApplySdk or to
 * Cleanup/CleanupSdk. Engine.Log is pointed at the log box so engine messages appear in the
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SelreRio {
    // The window: pick a project and a download, then update, undo, or add the VRChat SDK.
    sealed class Updater : Form {
        readonly TextBox     projectBox = new TextBox(), packageBox = new TextBox();
        readonly TextBox     logBox     = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly Label       state      = new Label(), status = new Label();
        readonly ProgressBar bar        = new ProgressBar();
        /// <summary>
        /// ShowProject enables this only while the project has no problem and Engine.LastBackup
        /// returns a backup.
        /// </summary>
        readonly Button      undo       = new Button { Text = "Undo last update" };

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for its COM-based dialogs, such as the
        /// folder and file pickers used here.
        /// </summary>
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.Run(new Updater());
        }

        Updater() {
            Text = "DORSARIX-SDK Updater";
            ClientSize = new System.Drawing.Size(640, 480);
            Place(new Label { Text = "Unity project folder:" }, 10, 12, 150, 20);
            Place(projectBox, 160, 10, 370, 22);
            Place(new Button { Text = "Browse..." }, 540, 9, 90, 24).Click += (s, e) => {
                using (var pick = new FolderBrowserDialog())
                    if (pick.ShowDialog(this) == DialogResult.OK) projectBox.Text = pick.SelectedPath;
            };
            Place(new Label { Text = "DORSARIX-SDK download:" }, 10, 42, 150, 20);
            Place(packageBox, 160, 40, 370, 22);
            Place(new Button { Text = "Browse..." }, 540, 39, 90, 24).Click += (s, e) => {
                using (var pick = new OpenFileDialog { Filter = "Unity package (*.unitypackage)|*.unitypackage" })
                    if (pick.ShowDialog(this) == DialogResult.OK) packageBox.Text = pick.FileName;
            };
            Place(state, 10, 72, 620, 48);
            Place(new Button { Text = "Update" }, 10, 124, 110, 28).Click += (s, e) => Run(UpdateSdk);
            Place(undo, 130, 124, 130, 28).Click += (s, e) => Run(Undo);
            Place(new Button { Text = "VRChat SDK for avatars" }, 270, 124, 175, 28).Click += (s, e) => Run(() => AddSdk(SdkKind.Avatars));
            Place(new Button { Text = "VRChat SDK for worlds" }, 455, 124, 175, 28).Click += (s, e) => Run(() => AddSdk(SdkKind.Worlds));
            Place(status, 10, 160, 620, 20);
            Place(bar, 10, 182, 620, 18);
            // Place already anchors this box to top, left and right because it is wider than 300,
            // so adding Bottom lets it grow in both directions.
            Place(logBox, 10, 208, 620, 262).Anchor |= AnchorStyles.Bottom;
            // Jobs run on the UI thread inside the click handler, so Refresh repaints each new
            // line right away rather than only after the job returns.
            Engine.Log = (kind, text) => { logBox.AppendText(kind + ": " + text + Environment.NewLine); logBox.Refresh(); };
            // The state label and Undo button are recomputed on every edit of the path.
            projectBox.TextChanged += (s, e) => ShowProject();
            ShowProject();
        }

        string Project => projectBox.Text.Trim();

        /// <summary>
        /// A missing file throws here, inside the job, so Run catches it and shows the message as
        /// an error.
        /// </summary>
        string Package => File.Exists(packageBox.Text.Trim()) ? packageBox.Text.Trim() :
            throw new FileNotFoundException("Pick the DORSARIX-SDK .unitypackage download.");

        T Place<T>(T control, int x, int y, int width, int height) where T : Control {
            control.SetBounds(x, y, width, height);
            // Only controls wider than 300 stretch with the window: the 370-wide path boxes
            // stretch, while the 90-wide Browse buttons stay put.
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left | (width > 300 ? AnchorStyles.Right : 0);
            Controls.Add(control);
            return control;
        }

        /// <summary>
        /// The label shows the problem alone, or a version line followed by Engine.SdkState. For
        /// example, with no version and HasSdk false it starts "No DORSARIX-SDK yet.". The version
        /// lookup is skipped when there is a problem.
        /// </summary>
        void ShowProject() {
            string problem = Engine.ProjectProblem(Project);
            string version = problem != null ? null : Engine.InstalledVersion(Project);
            state.Text = problem ?? ((version != null ? "DORSARIX-SDK " + version : Engine.HasSdk(Project) ?
                "DORSARIX-SDK (no version number)" : "No DORSARIX-SDK yet") + "." + Environment.NewLine + Engine.SdkState(Project));
            undo.Enabled = problem == null && Engine.LastBackup(Project) != null;
        }

        void Status(string text) {
            status.Text = text;
            status.Refresh();
        }

        void Progress(string text, int percent) {
            Status(text);
            // The percent must lie within the bar's range, which is 0 to 100 by default, or
            // ProgressBar throws.
            bar.Value = percent;
            bar.Refresh();
        }

        void Tell(string text) {
            MessageBox.Show(this, text, Text);
        }

        bool Ask(string text) {
            return MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // Nothing starts while the project has a problem (Unity open among them); a failure is told, and
        // the window stays usable.
        void Run(Action job) {
            // The check is repeated at click time because the project may have changed since the
            // label was last drawn.
            string problem = Engine.ProjectProblem(Project);
            if (problem != null) { Tell(problem); ShowProject(); return; }
            try { job(); }
            catch (Exception e) {
                Engine.Say("error", e.Message);
                MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // This reset runs after both success and failure, so the status text and the bar never
            // keep values from a finished job.
            Status("");
            bar.Value = 0;
            ShowProject();
        }

        void UpdateSdk() {
            // Status is passed as the callback, so analysis progress shows in the status label.
            Plan plan = Engine.Analyze(Project, Package, Status);
            if (plan.NothingToDo) {
                // Even an empty plan is handed to Cleanup before returning.
                Engine.Cleanup(plan);
                Tell("This project already has DORSARIX-SDK " + (plan.NewVersion ?? "(no version number)") + ", as in the download.");
                return;
            }
            // If OldVersion is null, the text reads "(version unknown)" when the SDK is present
            // and "(none yet)" when it is not. The moved count appears only when it is above zero.
            string ask = "Update DORSARIX-SDK " + (plan.OldVersion ?? (plan.HasSdk ? "(version unknown)" : "(none yet)")) +
                " to " + (plan.NewVersion ?? "(no version number)") + "?" + Environment.NewLine + Environment.NewLine +
                plan.Added + " file(s) to add, " + plan.Updated + " to replace, " + plan.Leftovers + " old leftover(s) to remove" +
                (plan.Moved > 0 ? ", " + plan.Moved + " old copies elsewhere" : "") + "." + Environment.NewLine +
                (plan.Older ? Environment.NewLine + "This download is OLDER than the project's DORSARIX-SDK." + Environment.NewLine : "") +
                (plan.Repair ? Environment.NewLine + "This reinstalls the version the project already has." + Environment.NewLine : "") +
                Environment.NewLine + "Anything changed is backed up first.";
            if (!Ask(ask)) { Engine.Cleanup(plan); return; }
            // Apply returns the backup folder name, which is shown to the user.
            Tell("Done. Anything changed is backed up in DORSARIX-Backups\\" + Engine.Apply(plan, Progress) + ".");
        }

        void Undo() {
            // Restore returns the text shown to the user.
            if (Ask("Undo the last update (" + Engine.LastBackup(Project) + ")?")) Tell(Engine.Restore(Project));
        }

        void AddSdk(SdkKind kind) {
            SdkPlan plan = Engine.AnalyzeSdk(Project, Package, kind, Status);
            // Each package becomes one line, "Name Version: Reason", for both the confirmation and
            // the nothing-needed message.
            string lines = string.Join(Environment.NewLine, plan.Packages.Select(p => p.Name + " " + p.Version + ": " + p.Reason));
            if (!plan.Packages.Any(p => p.Needed)) {
                Engine.CleanupSdk(plan);
                Tell("The VRChat SDK for " + plan.KindName + "s needs nothing." + Environment.NewLine + Environment.NewLine + lines);
                return;
            }
            if (!Ask("Add or repair the VRChat SDK for " + plan.KindName + "s?" + Environment.NewLine + Environment.NewLine + lines)) {
                Engine.CleanupSdk(plan);
                return;
            }
            Tell("Done. Anything changed is backed up in DORSARIX-Backups\\" + Engine.ApplySdk(plan, Progress) + ".");
        }
    }

    sealed class Entry {
        public string Path, Guid, Asset, Meta;
    }

    sealed class FileWrite {
        /// <summary>
        /// Plan.Writes holds these Source and Target pairs, and an empty list is part of what makes
        /// NothingToDo true.
        /// </summary>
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
        /// With HasSdk true, Old "1.2" and New "1.2" give true, and so does an unknown old version.
        /// With HasSdk false the result is always false.
        /// </summary>
        public bool Repair => HasSdk && (OldVersion == null || OldVersion == NewVersion);
        // Only files count as leftovers, not .meta files.
        public int  Leftovers => Removals.Count(r => !r.EndsWith(".meta", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// A negative CompareVersions result means the download's version is lower. This counts
        /// only when the project already has the SDK.
        /// </summary>
        public bool Older     => HasSdk && Engine.CompareVersions(NewVersion, OldVersion) < 0;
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
        /// <summary>
        /// Messages append "s" to this, giving "avatars" or "worlds".
        /// </summary>
        public string  KindName => Kind == SdkKind.Avatars ? "avatar" : "world";
    }
}
