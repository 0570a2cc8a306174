/*
 * Starts the tool as a window when there are no arguments, and otherwise as a console command that
 * parses scan or repair options, picks a client install and prints a summary. The command path
 * runs the batch through RunExclusive, which holds a session-local named mutex around
 * RepairEngine.Run so that a second batch fails at once instead of waiting. Exit codes are 0 on
 * success, 1 on repair errors or exceptions, and 2 on bad usage.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DorviNix
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] arguments)
        {
            if (arguments.Length > 0) return RunCommand(arguments);
            var preferences = Preferences.Load();
            // The saved language wins, and the current L.Language is used only when none was
            // saved.
            L.Use(preferences.Language ?? L.Language);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new RepairWindow(ClientInstall.Discover(), preferences));
            return 0;
        }

        internal static RepairSummary RunExclusive(
            ClientInstall client,
            System.Collections.Generic.List<ClientInstall> clients,
            string root,
            string backups,
            bool apply,
            bool archives,
            Action<string> log)
        {
            using (var mutex = new Mutex(false, @"Local\SYLEZA-3D-Repair"))
            {
                bool owned;
                // WaitOne(0) returns false at once if the mutex is held. An abandoned mutex still
                // grants ownership to this thread, so it counts as owned.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new InvalidOperationException(L.T(
                    "另一个批量修复任务正在运行。",
                    "Another batch repair is running."));
                try { return RepairEngine.Run(client, clients, root, backups, apply, archives, log); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        private static int Usage()
        {
            Console.WriteLine("SYLEZA-3D-Repair.exe [--scan | --repair] <projects> [backup-folder] [--client syleza|easyeda] [--lang zh|en]");
            return 2;
        }

        private static int RunCommand(string[] arguments)
        {
            // Output is UTF-8 with no byte-order mark and is flushed on every write, so log lines
            // appear as they are produced.
            Console.SetOut(new System.IO.StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            if (arguments.Length < 2 || (arguments[0] != "--scan" && arguments[0] != "--repair")) return Usage();
            var repair = arguments[0] == "--repair";
            string root = arguments[1], backups = RepairEngine.DefaultBackupRoot, requested = null;
            int at = 2;
            // The third argument is taken as the backup folder only if it does not start with
            // "--". For example, "--scan C:\p --lang en" keeps the default backup folder.
            if (at < arguments.Length && !arguments[at].StartsWith("--", StringComparison.Ordinal)) backups = arguments[at++];
            while (at < arguments.Length)
            {
                // Options come in flag-value pairs, so a flag with no value left returns the usage
                // code.
                if (at + 1 >= arguments.Length) return Usage();
                string value = arguments[at + 1];
                if (arguments[at] == "--client" && (value == "syleza" || value == "easyeda")) requested = value;
                else if (arguments[at] == "--lang" && (value == "zh" || value == "en")) L.Use(value);
                else return Usage();
                at += 2;
            }
            try
            {
                var installs = ClientInstall.Discover();
                // First throws if the requested client is not installed. The catch below reports
                // this and exits with 1.
                var client = requested == null ? ClientInstall.Preferred(installs, root, null)
                    : installs.First(item => item.Id == requested);
                // The command line always enables archives.
                var summary = RunExclusive(client, installs, root, backups, repair, true, Console.WriteLine);
                Console.WriteLine(summary.Format(repair));
                return summary.Errors == 0 ? 0 : 1;
            }
            catch (Exception exception) { Console.WriteLine(exception.Message); return 1; }
        }
    }
}
