/*
 * Localizes texts, finds the installed editions of the design client and their project folders,
 * and keeps the user's choices between runs. The language comes from the current thread's UI
 * culture, so L.Use must run before any text is built with T, F or ClientInstall.Name. Discover
 * builds both editions eagerly; each reads config.json under several data roots to find project
 * folders and searches the registry, program folders and PATH for its executable. Preferred then
 * picks one edition from the saved preference, the chosen folder and the language. Preferences
 * stores choices as JSON under local application data and keeps a folder only when it differs from
 * the client's default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace DorviNix {
    internal static class L {
        /// <summary>
        /// Any culture whose two-letter name is "zh", such as zh-CN or zh-TW, counts as Chinese;
        /// every other culture falls back to English.
        /// </summary>
        internal static string Language { get { return Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh" : "en"; } }
        /// <summary>
        /// Only the calling thread changes; any value other than "zh", null included, selects
        /// en-US.
        /// </summary>
        internal static void Use(string language) { Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(language == "zh" ? "zh-CN" : "en-US"); }
        internal static string T(string chinese, string english) { return Language == "zh" ? chinese : english; }
        /// <summary>
        /// Placeholders are filled after the language is picked, so both templates must use the
        /// same indexes.
        /// </summary>
        internal static string F(string chinese, string english, params object[] values) { return String.Format(T(chinese, english), values); }
        /// <summary>
        /// Applies the English plural rule only: 1 gives "1 file", while 0 and 2 give "0 files" and
        /// "2 files".
        /// </summary>
        internal static string Count(int value, string noun, string plural) { return value.ToString(CultureInfo.CurrentCulture) + " " + (value == 1 ? noun : plural); }
    }
    /// <summary>
    /// All fields are computed once in the constructor, so a later install or config change is only
    /// seen after a new Discover call.
    /// </summary>
    internal sealed class ClientInstall {
        internal readonly string Id;
        internal readonly string DataFolder;
        internal readonly string Executable;
        internal readonly List<string> ProjectFolders;
        internal string Name { get { return Id == "easyeda" ? "EasyEDA Pro" : L.T("嘉立创 EDA 专业版", "JLCEDA Pro"); } }
        /// <summary>
        /// For example, "syleza" gives "syleza-pro", which also names the executable searched for
        /// as "syleza-pro.exe".
        /// </summary>
        internal string ProcessName { get { return Id + "-pro"; } }
        private ClientInstall(string id) {
            // Any id other than "easyeda" maps to the SYLEZA-Pro data folder.
            Id = id; DataFolder = id == "easyeda" ? "EasyEDA-Pro" : "SYLEZA-Pro";
            ProjectFolders = FindProjectFolders(DataFolder, KnownDataRoots());
            Executable = FindExecutable(ProcessName + ".exe", DataFolder);
        }
        /// <summary>
        /// Both editions are always returned, installed or not; callers tell installed ones apart
        /// by a non-null Executable.
        /// </summary>
        internal static List<ClientInstall> Discover() { return new[] { new ClientInstall("syleza"), new ClientInstall("easyeda") }.ToList(); }
        /// <summary>
        /// Order of choice: the saved preference if installed, then an installed client whose
        /// project folder contains the folder, then the language default if installed, then any
        /// installed client, then the uninstalled preference, then the uninstalled default.
        /// Example: English UI, preference "syleza" not installed, no folder, easyeda installed
        /// gives easyeda.
        /// </summary>
        internal static ClientInstall Preferred(List<ClientInstall> clients, string folder, string preference) {
            var preferred = clients.FirstOrDefault(client => client.Id == preference);
            if (preferred != null && preferred.Executable != null) return preferred;
            if (!String.IsNullOrWhiteSpace(folder)) {
                var selected = clients.FirstOrDefault(client => client.Executable != null && client.ProjectFolders.Any(candidate => RepairEngine.Inside(candidate, folder)));
                if (selected != null) return selected;
            }
            string defaultClient = L.Language == "zh" ? "syleza" : "easyeda";
            // The final First finds a match only because Discover always supplies both ids.
            return clients.FirstOrDefault(client => client.Id == defaultClient && client.Executable != null) ?? clients.FirstOrDefault(client => client.Executable != null) ?? preferred ?? clients.First(client => client.Id == defaultClient);
        }
        internal string DefaultFolder {
            get {
                // The example projects folder is not a useful repair target.
                var usable = ProjectFolders.FirstOrDefault(path => !Path.GetFileName(path).Equals("example-projects", StringComparison.OrdinalIgnoreCase));
                // Falls back to the example folder, then to Documents\<DataFolder>\projects even
                // when that folder does not exist.
                return usable ?? ProjectFolders.FirstOrDefault() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), DataFolder, "projects");
            }
        }
        /// <summary>
        /// Configured APP_PROJECT_DIR folders come before each data folder's projects subfolder, so
        /// DefaultFolder prefers them. Roots that resolve to the same path, such as Personal and
        /// UserProfile\Documents, are merged ignoring case.
        /// </summary>
        internal static List<string> FindProjectFolders(string dataFolder, IEnumerable<string> roots) {
            var dataFolders = roots.Where(root => !String.IsNullOrWhiteSpace(root)).Select(root => Path.Combine(root, dataFolder)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var folders = new List<string>();
            foreach (var data in dataFolders) {
                var config = Path.Combine(data, "config.json");
                if (!File.Exists(config)) continue;
                try {
                    var json = Json().DeserializeObject(File.ReadAllText(config)) as Dictionary<string, object>;
                    if (json == null || !json.TryGetValue("APP_PROJECT_DIR", out object value)) continue;
                    // The setting may be one string or a list; any other type is skipped, and
                    // non-string list entries are dropped by OfType.
                    var list = value is string ? new object[] { value } : value as System.Collections.IList;
                    if (list == null) continue;
                    foreach (var raw in list.OfType<string>()) {
                        // Variables such as %USERPROFILE% are expanded, and relative paths are
                        // resolved against the data folder holding the config.
                        var path = Environment.ExpandEnvironmentVariables(raw.Trim());
                        if (String.IsNullOrWhiteSpace(path)) continue;
                        if (!Path.IsPathRooted(path)) path = Path.Combine(data, path);
                        AddFolder(folders, path);
                    }
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) {
                }
            }
            foreach (var data in dataFolders) AddFolder(folders, Path.Combine(data, "projects"));
            return folders;
        }
        /// <summary>
        /// Only existing folders are kept, as full paths without trailing separators, unless the
        /// folder is a drive root. For example, "C:\Projects\" becomes "C:\Projects", but "C:\"
        /// stays "C:\" because trimming would leave it no longer than its root.
        /// </summary>
        private static void AddFolder(List<string> folders, string folder) {
            if (!Directory.Exists(folder)) return;
            var info = new DirectoryInfo(folder);
            var canonical = info.FullName;
            var trimmed = canonical.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length > Path.GetPathRoot(canonical).TrimEnd(Path.DirectorySeparatorChar).Length) canonical = trimmed;
            // Case-insensitive duplicates are kept once, and the first position wins.
            if (!folders.Contains(canonical, StringComparer.OrdinalIgnoreCase)) folders.Add(canonical);
        }
        /// <summary>
        /// Candidates are tried in order: App Paths in HKCU then HKLM, then program folders, then
        /// PATH entries. The first existing file with the exact name wins, and the uninstall scan
        /// runs only when none exists.
        /// </summary>
        private static string FindExecutable(string fileName, string dataFolder) {
            var candidates = new List<string>();
            foreach (var root in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" }) {
                // A null value name reads the key's default value; surrounding quotes are removed
                // from the stored path.
                if (Registry.GetValue(root + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + fileName, null, null) is string value && !String.IsNullOrWhiteSpace(value)) candidates.Add(value.Trim().Trim('"'));
            }
            string[] folders = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetEnvironmentVariable("ProgramW6432"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            foreach (var folder in folders) if (!String.IsNullOrWhiteSpace(folder)) candidates.Add(Path.Combine(folder, dataFolder, fileName));
            var processPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Relative PATH entries are ignored, so the current directory is never searched.
            foreach (var folder in processPath.Split(';').Select(entry => entry.Trim().Trim('"')).Where(Path.IsPathRooted)) candidates.Add(Path.Combine(folder, fileName));
            // The file-name check rejects App Paths values that point at a different file.
            return candidates.FirstOrDefault(path => Path.IsPathRooted(path) && Path.GetFileName(path).Equals(fileName, StringComparison.OrdinalIgnoreCase) && File.Exists(path)) ?? FindInUninstallRegistry(fileName);
        }

        // Uninstall entries record the install directory and icon, which serve
        // as a fallback when no other location holds the executable.
        private static string FindInUninstallRegistry(string fileName) {
            // Both hives and both registry views are scanned, so 32-bit and 64-bit installs are
            // found whatever the process bitness.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall == null) continue;
                foreach (var childName in uninstall.GetSubKeyNames()) using (var child = uninstall.OpenSubKey(childName))
                {
                    if (child == null) continue;
                    var location = child.GetValue("InstallLocation") as string;
                    var icon = child.GetValue("DisplayIcon") as string;
                    if (!String.IsNullOrWhiteSpace(icon)) {
                        var index = icon.IndexOf(fileName, StringComparison.OrdinalIgnoreCase);
                        // DisplayIcon often carries an icon index: "\"C:\App\syleza-pro.exe\",0"
                        // is cut after the file name, and its leading quote is then trimmed.
                        if (index >= 0) { var path = icon.Substring(0, index + fileName.Length).Trim().Trim('"'); if (Path.IsPathRooted(path) && File.Exists(path)) return path; }
                    }
                    if (!String.IsNullOrWhiteSpace(location)) { var path = Path.Combine(location.Trim().Trim('"'), fileName); if (Path.IsPathRooted(path) && File.Exists(path)) return path; }
                }
            }
            return null;
        }
        /// <summary>
        /// A new serializer is built per call, with the length limit raised so large files are not
        /// rejected.
        /// </summary>
        internal static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }; }
        private static IEnumerable<string> KnownDataRoots() {
            // On profiles relocated to OneDrive the visible Documents folder can
            // differ from the client's registered application data.
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Each OneDrive variable that is set adds its Documents folder as a further root.
            foreach (var name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }) { var root = Environment.GetEnvironmentVariable(name); if (!String.IsNullOrWhiteSpace(root)) yield return Path.Combine(root, "Documents"); }
        }
    }
    /// <summary>
    /// Public settable properties let the serializer fill and write them; a null folder means the
    /// client's default applies.
    /// </summary>
    internal sealed class Preferences {
        public string Language { get; set; }
        public string Client { get; set; }
        public string JlcFolder { get; set; }
        public string EasyFolder { get; set; }
        private static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYLEZA-3D-Repair", "preferences.json"); } }
        internal static Preferences Load() {
            // A missing, unreadable or malformed file, or a file holding JSON null, yields default
            // preferences.
            try { if (File.Exists(FilePath)) return ClientInstall.Json().Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new Preferences(); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
            return new Preferences();
        }
        /// <summary>
        /// Write failures are ignored, so choices then last only for the current session.
        /// </summary>
        internal void Save() { try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, ClientInstall.Json().Serialize(this), RepairEngine.Utf8); } catch (IOException) {} catch (UnauthorizedAccessException) { } }
        internal string Folder(ClientInstall client) { return client.Id == "easyeda" ? EasyFolder : JlcFolder; }
        internal void RememberFolder(ClientInstall client, string folder) {
            // A folder that no longer exists leaves the earlier value unchanged.
            if (!Directory.Exists(folder)) return;
            // Remember only deliberate exceptions. A moved project library must not
            // pin its former absolute path and silently undo the path migration.
            var value = client.ProjectFolders.Contains(folder, StringComparer.OrdinalIgnoreCase) && folder.Equals(client.DefaultFolder, StringComparison.OrdinalIgnoreCase) ? null : folder;
            if (client.Id == "easyeda") EasyFolder = value; else JlcFolder = value;
        }
    }
}
