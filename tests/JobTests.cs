/*
 * One test a job, each through the program as a user runs it: the built executable under Mono for
 * the command line, and the window built as Main builds it for the window, against the stand-in
 * client in a sandbox home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DorviNix {
    /// <summary>
    /// Each test drives the real entry points against a fresh Sandbox, so files, backups and exit
    /// codes are checked as a user would meet them; the assembly attribute in Sandbox.cs keeps
    /// tests from running in parallel.
    /// </summary>
    public class JobTests {
        /// <summary>
        /// Sandbox.Run joins its arguments with spaces into one command line, so a path with a
        /// space stays a single argument only when it is quoted here.
        /// </summary>
        private static string Quote(string path) { return "\"" + path + "\""; }

        /// <summary>
        /// Pairs every file under the folder with the Base64 of its bytes, in ordinal path order so
        /// enumeration order cannot change the result; two equal snapshots mean no file was added,
        /// removed or altered.
        /// </summary>
        private static string Snapshot(string folder) {
            return String.Join("\n", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => path + " " + Convert.ToBase64String(File.ReadAllBytes(path))));
        }

        /// <summary>
        /// Reads one entry of a .epro2 archive as text; an absent entry makes GetEntry return null,
        /// so the test fails with an exception rather than a false comparison.
        /// </summary>
        private static string Entry(string archive, string name) {
            using (ZipArchive zip = new ZipArchive(File.OpenRead(archive)))
            using (StreamReader reader = new StreamReader(zip.GetEntry(name).Open())) return reader.ReadToEnd();
        }

        /// <summary>
        /// Board holds one stale id with a known title (repairable), one valid id and one unknown
        /// title Gone (to review); Lib.epro2 holds one stale id, so the totals read 1 + 1 = 2
        /// repairable and 1 to review.
        /// </summary>
        [Fact]
        public void ScanReportsEachProjectAndLeavesFilesUntouched() {
            using (var sandbox = new Sandbox("syleza")) {
                sandbox.WriteProjects();
                string before = Snapshot(sandbox.Projects);
                var run = sandbox.Run("--scan", Quote(sandbox.Projects), Quote(sandbox.Backups), "--lang", "en");
                Assert.Equal(0, run.Key);
                Assert.Contains("Checking the JLCEDA Pro system library", run.Value);
                Assert.Contains("Project  Board/Board.eprj3  ·  1 repairable, 1 to review\n  Gone  ·  No model with this name in the system library", run.Value);
                Assert.Contains("Archive  Lib.epro2  ·  1 repairable, 0 to review", run.Value);
                Assert.Contains("Found 2 repairable references. 1 need review.", run.Value);
                // A scan must write nothing: the project tree is byte-for-byte unchanged and no
                // backup folder is even created.
                Assert.Equal(before, Snapshot(sandbox.Projects));
                Assert.False(Directory.Exists(sandbox.Backups));
            }
        }

        /// <summary>
        /// The first run must skip the archive held open by a client session and fix only the
        /// sheet; once the session is destroyed, a second run fixes the archive and the sheet needs
        /// nothing more.
        /// </summary>
        [Fact]
        public void RepairRewritesStaleIdsWithBackupsAndSkipsAnOpenProject() {
            using (var sandbox = new Sandbox("syleza")) {
                sandbox.WriteProjects();
                string sheet = Path.Combine(sandbox.Projects, "Board", "sch", "Sheet1.esch2"), archive = Path.Combine(sandbox.Projects, "Lib.epro2");
                string original = File.ReadAllText(sheet), entry = Entry(archive, "doc.epru");
                byte[] archiveBytes = File.ReadAllBytes(archive);
                var opened = sandbox.Client("syleza", "open --path " + Quote(archive));
                string session = Regex.Match(opened.Value, "\"sessionId\":\"(\\w+)\"").Groups[1].Value;

                var first = sandbox.Run("--repair", Quote(sandbox.Projects), Quote(sandbox.Backups), "--lang", "zh");
                Assert.Equal(1, first.Key);
                Assert.Contains("跳过已打开的工程  Lib.epro2", first.Value);
                // Exit code 1 and one failed-or-paused item come from the skipped archive, even
                // though the sheet was repaired.
                Assert.Contains("已修复 1 个工程、1 条引用。 待确认 1 条。 失败或暂停 1 项。", first.Value);
                // Encoding.UTF8.GetBytes adds no BOM, so this also shows the repaired file is
                // written without one.
                Assert.Equal(Encoding.UTF8.GetBytes(original.Replace(Sandbox.Stale, Sandbox.R0603)), File.ReadAllBytes(sheet));
                Assert.Equal(archiveBytes, File.ReadAllBytes(archive));
                string backup = Directory.GetDirectories(sandbox.Backups).Single();
                Assert.Equal(original, File.ReadAllText(Path.Combine(backup, "Originals", "Board", "sch", "Sheet1.esch2")));
                // Only files that were actually rewritten are backed up, so Originals holds the
                // sheet alone.
                Assert.Equal(new[] { "Sheet1.esch2" }, Directory.GetFiles(Path.Combine(backup, "Originals"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
                Assert.Contains("跳过已打开的工程  Lib.epro2", File.ReadAllText(Path.Combine(backup, "repair-report.txt")));

                Assert.Equal(0, sandbox.Client("syleza", "session close --session " + session + " --destroy").Key);
                var second = sandbox.Run("--repair", Quote(sandbox.Projects), Quote(sandbox.Backups), "--lang", "en");
                Assert.Equal(0, second.Key);
                // The sheet was already fixed by the first run, so the one reference repaired now
                // is the archive's, and Gone still needs review.
                Assert.Contains("Repaired 1 reference in 1 project. 1 need review.", second.Value);
                Assert.Equal(entry.Replace(Sandbox.StaleSot, Sandbox.Sot23), Entry(archive, "doc.epru"));
                // Each writing run creates its own backup folder rather than reusing the previous
                // one.
                Assert.Equal(2, Directory.GetDirectories(sandbox.Backups).Length);
            }
        }

        [Fact]
        public void BadUsagePrintsTheUsageLine() {
            using (var sandbox = new Sandbox()) {
                // A scan with no folder, an unknown option, an unsupported language and --client
                // with no value must each end with exit code 2 and the usage line.
                foreach (string arguments in new[] { "--scan", "--fix x", "--scan x --lang fr", "--scan x --client" }) {
                    var run = sandbox.Run(arguments);
                    Assert.Equal(2, run.Key);
                    Assert.StartsWith("SYLEZA-3D-Repair.exe [--scan | --repair] <projects>", run.Value);
                }
            }
        }

        [Fact]
        public void AMissingClientIsReported() {
            using (var sandbox = new Sandbox("syleza")) {
                sandbox.WriteProjects();
                // Only the syleza edition is installed, so naming easyeda must fail with exit code
                // 1 and name the missing client.
                var run = sandbox.Run("--scan", Quote(sandbox.Projects), "--client", "easyeda", "--lang", "en");
                Assert.Equal(1, run.Key);
                Assert.Contains("EasyEDA Pro was not found.", run.Value);
            }
        }

        /// <summary>
        /// The window runs inside the test process, so the variables that Sandbox.Execute passes to
        /// a child process are set process-wide here instead, and restored afterwards.
        /// </summary>
        [Fact]
        public void TheWindowScansAFolderAndShowsItsLogAndSummary() {
            using (var sandbox = new Sandbox("syleza")) {
                sandbox.WriteProjects();
                Sandbox.Write(Path.Combine(sandbox.Data, "SYLEZA-3D-Repair", "preferences.json"),
                    "{\"Language\":\"en\",\"Client\":\"syleza\",\"JlcFolder\":\"" + sandbox.Projects + "\"}");
                string[] names = { "XDG_DATA_HOME", "EDA_STUB_LIBRARY", "EDA_STUB_SESSIONS" };
                string[] saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", sandbox.Data);
                Environment.SetEnvironmentVariable("EDA_STUB_LIBRARY", sandbox.LibraryFile);
                Environment.SetEnvironmentVariable("EDA_STUB_SESSIONS", Path.Combine(sandbox.Root, "sessions.json"));
                try {
                    var preferences = Preferences.Load();
                    // The window reads L.Language when it is built, so the saved language must be
                    // applied before construction; with English chosen, the Scan button can then
                    // be found by its English text.
                    L.Use(preferences.Language ?? L.Language);
                    using (var window = new RepairWindow(ClientInstall.Discover(), preferences)) {
                        window.Show();
                        var controls = All(window).ToList();
                        Button scan = controls.OfType<Button>().Single(button => button.Text == "Scan");
                        scan.PerformClick();
                        // The batch reports through BeginInvoke, and those calls run only when
                        // messages are pumped; DoEvents pumps them until the re-enabled Scan
                        // button marks the end of the batch, and the 60-second deadline turns a
                        // hang into a failed assertion.
                        for (DateTime deadline = DateTime.Now.AddSeconds(60); !scan.Enabled && DateTime.Now < deadline; Thread.Sleep(20)) Application.DoEvents();
                        // The log is the only multiline TextBox in the window.
                        string log = controls.OfType<TextBox>().Single(box => box.Multiline).Text;
                        Assert.Contains("Archive  Lib.epro2  ·  1 repairable, 0 to review", log);
                        Assert.Contains(controls.OfType<Label>(), label => label.Text == "Found 2 repairable references. 1 need review.");
                    }
                } finally {
                    // Restoring a saved null removes the variable again, which returns the process
                    // to its state before the test.
                    for (int index = 0; index < names.Length; index++) Environment.SetEnvironmentVariable(names[index], saved[index]);
                }
            }
        }

        /// <summary>
        /// Depth-first walk of the control tree; recursion is needed because the controls sit
        /// inside a TableLayoutPanel and a FlowLayoutPanel rather than directly on the form.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) {
            foreach (Control child in parent.Controls) {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }
    }
}
