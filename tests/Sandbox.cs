/*
 * A temporary machine for one test: a home folder whose local application data holds stand-in
 * installs of the client (links to stubs/eda-cli.js, where ClientInstall looks for them), a model
 * library of the test's own, a projects folder and a backup folder. Run starts the built program
 * under Mono as a child process with HOME pointed here, as a user runs it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviNix {
    internal sealed class Sandbox : IDisposable {
        internal const string SystemLibrary = "0819f05c4eef4c71ace90d822a990e87";
        internal const string R0603 = "5b1f3c0e8a2d4f6e9c7b1a0d3e5f7a9b", C0805 = "c3a7e1d94b2f4e8a8d6c5b4a3f2e1d0c", Sot23 = "9e8d7c6b5a4f43e2b1c0d9e8f7a6b5c4";
        internal const string Stale = "11111111111111111111111111111111", Gone = "22222222222222222222222222222222", StaleSot = "33333333333333333333333333333333";
        internal readonly string Root, Home, Data, LibraryFile, Projects, Backups;

        internal Sandbox(params string[] editions) {
            Root = Path.Combine(Path.GetTempPath(), "repair-test-" + Guid.NewGuid().ToString("N"));
            Home = Path.Combine(Root, "home");
            Data = Path.Combine(Home, ".local", "share");
            Projects = Path.Combine(Root, "projects");
            Backups = Path.Combine(Root, "backups");
            Directory.CreateDirectory(Projects);
            LibraryFile = Write(Path.Combine(Root, "library.json"), "{\"systemLibraryUuid\":\"" + SystemLibrary + "\",\"models\":[" +
                Model(R0603, "R0603") + "," + Model(C0805, "C0805") + "," + Model(Sot23, "SOT-23-3") + "]}");
            foreach (string edition in editions) Install(edition);
        }

        private static string Model(string uuid, string name) {
            return "{\"uuid\":\"" + uuid + "\",\"name\":\"" + name + "\",\"libraryUuid\":\"" + SystemLibrary + "\"}";
        }

        /// <summary>
        /// Links the stand-in as ~/.local/share/Programs/&lt;DataFolder&gt;/&lt;ProcessName&gt;.exe, as the
        /// README installs it.
        /// </summary>
        internal void Install(string edition) {
            Directory.CreateDirectory(Path.GetDirectoryName(Executable(edition)));
            Execute("ln", "-s \"" + Path.Combine(RepositoryRoot, "stubs", "eda-cli.js") + "\" \"" + Executable(edition) + "\"");
        }

        /// <summary>
        /// Where ClientInstall looks for an edition's executable in this sandbox.
        /// </summary>
        internal string Executable(string edition) {
            return Path.Combine(Data, "Programs", edition == "easyeda" ? "EasyEDA-Pro" : "SYLEZA-Pro", edition + "-pro.exe");
        }

        internal static string RepositoryRoot {
            get {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        internal static string Write(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        internal static string Record(string header, string body) { return header + "||" + body + "|\n"; }

        /// <summary>
        /// Writes a folder project Board (one stale, one valid and one unknown model) and an archive
        /// Lib.epro2 (one stale model) under Projects.
        /// </summary>
        internal void WriteProjects() {
            string board = Path.Combine(Projects, "Board");
            Write(Path.Combine(board, "Board.eprj3"), "{}");
            Write(Path.Combine(board, "sch", "Sheet1.esch2"), Record("{\"type\":\"DOCHEAD\"}", "{\"docType\":\"SCH\"}") +
                Record("{\"type\":\"COMPONENT\",\"id\":\"c1\",\"ticket\":1}", "{\"attrs\":{\"3D Model\":\"" + Stale + "|" + SystemLibrary + "\",\"3D Model Title\":\"R0603\"}}"));
            Write(Path.Combine(board, "pcb", "Board.epcb2"), Record("{\"type\":\"DOCHEAD\"}", "{\"docType\":\"PCB\"}") +
                Attribute("a1", "p1", "3D Model", C0805 + "|" + SystemLibrary) + Attribute("a2", "p1", "3D Model Title", "C0805") +
                Attribute("a3", "p2", "3D Model", Gone + "|" + SystemLibrary) + Attribute("a4", "p2", "3D Model Title", "Gone"));
            using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(Projects, "Lib.epro2")), ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("doc.epru").Open(), new UTF8Encoding(false)))
                writer.Write(Record("{\"type\":\"DOCHEAD\"}", "{\"docType\":\"PCB\"}") +
                    Record("{\"type\":\"COMPONENT\",\"id\":\"c9\",\"ticket\":1}", "{\"3D Model\":\"" + StaleSot + "|" + SystemLibrary + "\",\"3D Model Title\":\"SOT-23-3\"}"));
        }

        internal static string Attribute(string id, string parent, string key, string value, int ticket = 2) {
            return Record("{\"type\":\"ATTR\",\"id\":\"" + id + "\",\"ticket\":" + ticket + "}",
                "{\"parentId\":\"" + parent + "\",\"key\":\"" + key + "\",\"value\":\"" + value + "\"}");
        }

        /// <summary>
        /// Runs the built program under Mono with this sandbox as the user's home.
        /// </summary>
        internal KeyValuePair<int, string> Run(params string[] arguments) {
            return Execute("mono", "\"" + typeof(Program).Assembly.Location + "\" " + String.Join(" ", arguments));
        }

        /// <summary>
        /// Runs the installed stand-in directly, as a user's client would be used.
        /// </summary>
        internal KeyValuePair<int, string> Client(string edition, string arguments) {
            return Execute(Executable(edition), arguments);
        }

        private KeyValuePair<int, string> Execute(string file, string arguments) {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["EDA_STUB_LIBRARY"] = LibraryFile;
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables.Remove("EDA_STUB_SESSIONS");
            using (Process process = Process.Start(start)) {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                return new KeyValuePair<int, string>(process.ExitCode, output);
            }
        }

        public void Dispose() {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
