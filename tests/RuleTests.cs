/*
 * The rules that the scan and repair jobs rest on: how design records become references, how a
 * project fills in missing data, how a write refuses a file changed after the scan, one batch at a
 * time, where project folders and the chosen client come from, and where backups may go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DorviNix {
    public class RuleTests {
        /// <summary>
        /// Three distinct 32-character ids, each a single repeated letter so they are easy to tell
        /// apart in assertions.
        /// </summary>
        private const string X = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", Y = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", Z = "cccccccccccccccccccccccccccccccc";
        /// <summary>
        /// A DOCHEAD record in the header||body|\n shape that Sandbox.Record builds; every design
        /// text in these tests starts with one.
        /// </summary>
        private const string Head = "{\"type\":\"DOCHEAD\"}||{\"docType\":\"PCB\"}|\n";

        private static TextSource Source(string text) { return new TextSource(null, Encoding.UTF8.GetBytes(text)); }

        /// <summary>
        /// A COMPONENT record with no ticket, whose body the caller supplies.
        /// </summary>
        private static string Component(string id, string body) { return Sandbox.Record("{\"type\":\"COMPONENT\",\"id\":\"" + id + "\"}", body); }

        [Fact]
        public void TextSourceDropsDeletedRecordsAndKeepsTheNewestTicket() {
            // The second c1 record has an empty body and leaves X out of the expected ids; a1 and
            // a2 share a parent and key, so ticket 3 beats ticket 1 and Y wins, while a3 supplies
            // the title for parent p1.
            string text = Head + Component("c1", "{\"3D Model\":\"" + X + "\"}") + "{\"type\":\"COMPONENT\",\"id\":\"c1\"}||\n" + Component("c2", "{\"3D Model\":\"" + Z + "\"}") +
                Sandbox.Attribute("a1", "p1", "3D Model", X, 1) + Sandbox.Attribute("a2", "p1", "3D Model", Y, 3) + Sandbox.Attribute("a3", "p1", "3D Model Title", "R0603", 3);
            TextSource source = Source(text);
            Assert.Equal(0, source.Unidentified);
            Assert.Equal(new[] { Z, Y }, source.References.Select(reference => reference.OldId));
            ModelReference newest = source.References.Last();
            Assert.Equal("R0603", newest.Title);
            // Start must index the 32-character id inside the text itself, because a repair
            // rewrites exactly that span.
            Assert.Equal(Y, text.Substring(newest.Start, 32));
        }

        [Fact]
        public void TextSourceCountsValuesItCannotPinAsUnidentified() {
            // The a1/a2 tie at ticket 2, c1 holding X both at the top level and under attrs, and
            // c2 holding Z again under note add up to 3 unidentified values, and none of them
            // becomes a reference.
            TextSource source = Source(Head +
                Sandbox.Attribute("a1", "p1", "3D Model", X, 2) + Sandbox.Attribute("a2", "p1", "3D Model", Y, 2) +
                Component("c1", "{\"3D Model\":\"" + X + "\",\"attrs\":{\"3D Model\":\"" + X + "\"}}") +
                Component("c2", "{\"3D Model\":\"" + Z + "\",\"note\":{\"3D Model\":\"" + Z + "\"}}"));
            Assert.Empty(source.References);
            Assert.Equal(3, source.Unidentified);
        }

        [Fact]
        public void TextSourceRefusesARecordWithoutItsTerminator() {
            // The body ends in a newline without the closing "|", so the whole source is refused
            // rather than partly read.
            Assert.Throws<InvalidDataException>(() => Source(Head + "{\"type\":\"COMPONENT\",\"id\":\"c1\"}||{\"3D Model\":\"" + X + "\"}\n"));
        }

        [Fact]
        public void ProjectReadFillsLibraryAndTitleFromReferencesToTheSameModel() {
            using (var sandbox = new Sandbox()) {
                string folder = Path.Combine(sandbox.Projects, "P");
                Sandbox.Write(Path.Combine(folder, "P.eprj3"), "{}");
                // The sheet sits two folders deep under sch, so counting two references also shows
                // that nested folders are read.
                Sandbox.Write(Path.Combine(folder, "sch", "deep", "S.esch2"), Head + Component("c1", "{\"3D Model\":\"" + X + "|" + Sandbox.SystemLibrary + "\",\"3D Model Title\":\"R0603\"}"));
                // The PCB attribute gives X in upper case with no library or title; both are
                // expected to be copied from the sheet, so ids are matched regardless of case.
                Sandbox.Write(Path.Combine(folder, "pcb", "B.epcb2"), Head + Sandbox.Attribute("a1", "p1", "3D Model", X.ToUpperInvariant()));
                var project = new Project(Path.Combine(folder, "P.eprj3"), false);
                project.Read();
                Assert.Equal(2, project.References.Count());
                Assert.All(project.References, reference => Assert.Equal(Sandbox.SystemLibrary + "|R0603", reference.Library + "|" + reference.Title));
            }
        }

        [Fact]
        public void AFileChangedAfterTheScanIsNotWritten() {
            using (var sandbox = new Sandbox()) {
                string file = Sandbox.Write(Path.Combine(sandbox.Projects, "S.esch2"), Head + Component("c1", "{\"3D Model\":\"" + X + "\"}"));
                var design = new DesignFile(file, false);
                ModelReference reference = design.Sources[0].References.Single();
                reference.NewId = Y;
                // One extra byte after the scan must stop Prepare before it creates a backup
                // folder or leaves any other file beside the design.
                File.AppendAllText(file, "\n");
                var change = new StagedChange(design, sandbox.Projects, sandbox.Backups);
                Assert.Throws<IOException>(() => change.Prepare());
                Assert.False(Directory.Exists(sandbox.Backups));
                Assert.Equal(new[] { file }, Directory.GetFiles(sandbox.Projects));
                // Shifting Start by one moves it off the old id, and Build must refuse to write
                // such a reference.
                reference.Start++;
                Assert.Throws<InvalidDataException>(() => design.Sources[0].Build());
            }
        }

        [Fact]
        public void RunExclusiveRefusesASecondBatchWhileOneRuns() {
            using (var sandbox = new Sandbox()) {
                List<ClientInstall> clients = ClientInstall.Discover();
                var entered = new ManualResetEventSlim();
                var release = new ManualResetEventSlim();
                // The first batch blocks inside its log callback, so it holds the batch lock until
                // release is set; entered is set only if that batch logs at least one line.
                var first = new Thread(() => Program.RunExclusive(clients[0], clients, sandbox.Projects, sandbox.Backups, false, true, line => { entered.Set(); release.Wait(); }));
                first.Start();
                Assert.True(entered.Wait(10000));
                try {
                    Assert.Throws<InvalidOperationException>(() => Program.RunExclusive(clients[0], clients, sandbox.Projects, sandbox.Backups, false, true, line => { }));
                } finally {
                    release.Set();
                    first.Join();
                }
                // Once the first batch ends, the lock is free again and a new batch runs with no
                // errors.
                Assert.Equal(0, Program.RunExclusive(clients[0], clients, sandbox.Projects, sandbox.Backups, false, true, line => { }).Errors);
            }
        }

        [Fact]
        public void BackupFolderMustNotNestWithTheProjectFolder() {
            using (var sandbox = new Sandbox()) {
                List<ClientInstall> clients = ClientInstall.Discover();
                // A backup folder inside the projects folder, and one that contains it (Root holds
                // Projects), are both refused.
                Assert.Throws<InvalidOperationException>(() => RepairEngine.Run(clients[0], clients, sandbox.Projects, Path.Combine(sandbox.Projects, "backups"), false, true, line => { }));
                Assert.Throws<InvalidOperationException>(() => RepairEngine.Run(clients[0], clients, sandbox.Projects, sandbox.Root, false, true, line => { }));
            }
        }

        [Fact]
        public void FindProjectFoldersReadsAppProjectDirAsAStringOrAList() {
            using (var sandbox = new Sandbox()) {
                string first = Path.Combine(sandbox.Root, "one"), second = Path.Combine(sandbox.Root, "two"), listed = Path.Combine(sandbox.Root, "listed");
                foreach (string folder in new[] { Path.Combine(first, "SYLEZA-Pro", "custom"), Path.Combine(first, "SYLEZA-Pro", "projects"), listed }) Directory.CreateDirectory(folder);
                Sandbox.Write(Path.Combine(first, "SYLEZA-Pro", "config.json"), "{\"APP_PROJECT_DIR\":\"custom\"}");
                // The second config lists a folder with a trailing slash, a number and a relative
                // name that does not exist; only the listed folder is expected to survive.
                Sandbox.Write(Path.Combine(second, "SYLEZA-Pro", "config.json"), "{\"APP_PROJECT_DIR\":[\"" + listed + "/\",5,\"missing\"]}");
                // The first root is passed twice and null once; each valid folder is expected
                // once, with both configured folders ahead of the default projects folder.
                Assert.Equal(new[] { Path.Combine(first, "SYLEZA-Pro", "custom"), listed, Path.Combine(first, "SYLEZA-Pro", "projects") },
                    ClientInstall.FindProjectFolders("SYLEZA-Pro", new[] { first, second, first, null }));
            }
        }

        [Fact]
        public void PreferredTakesTheSavedChoiceThenTheFolderThenTheLanguage() {
            using (var sandbox = new Sandbox("syleza", "easyeda")) {
                string inside = Directory.CreateDirectory(Path.Combine(sandbox.Data, "EasyEDA-Pro", "projects", "Board")).FullName;
                string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                // Discover runs in this process, so it finds the sandbox installs only through
                // XDG_DATA_HOME.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", sandbox.Data);
                try {
                    List<ClientInstall> clients = ClientInstall.Discover();
                    L.Use("zh");
                    Assert.Equal("easyeda", ClientInstall.Preferred(clients, null, "easyeda").Id);
                    Assert.Equal("easyeda", ClientInstall.Preferred(clients, inside, null).Id);
                    // The projects folder lies under neither client's data folder, so the choice
                    // falls to the language: Chinese gives syleza here, English gives easyeda
                    // below.
                    Assert.Equal("syleza", ClientInstall.Preferred(clients, sandbox.Projects, null).Id);
                    L.Use("en");
                    Assert.Equal("easyeda", ClientInstall.Preferred(clients, null, null).Id);
                    File.Delete(sandbox.Executable("easyeda"));
                    // With the easyeda executable deleted, Discover no longer lists it, so the
                    // saved choice cannot be honoured and syleza is returned.
                    Assert.Equal("syleza", ClientInstall.Preferred(ClientInstall.Discover(), null, "easyeda").Id);
                } finally {
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
                }
            }
        }
    }
}
