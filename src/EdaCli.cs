/*
 * Checks 3D model references in the desktop EDA client by running its command-line executable as a
 * child process. The constructor opens one headless session. Resolve then writes a generated
 * JavaScript file for each batch of references and runs it in that session. Dispose closes the
 * session and deletes the file, so each instance must be disposed after use. Every CLI call goes
 * through Call, which reads the last JSON line that carries an ok flag and turns any failure into
 * an IOException. OpenProjectPaths asks each installed client which projects are open and skips
 * this instance's own lookup session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DorviNix {
    /// <summary>
    /// Owns one headless client session and one temporary script path for its whole lifetime, and
    /// releases both in Dispose.
    /// </summary>
    internal sealed class EdaCli : System.IDisposable {
        /// <summary>
        /// The script waits up to 20 times 500 ms for the library list to be ready, then gives
        /// every model one of these states: valid, unknown-library, other-library, missing-title,
        /// ambiguous, not-found, unavailable, replace or error. A search that fills its 20-item
        /// page counts as ambiguous because more matches may exist. A per-model exception becomes
        /// an error state, so one bad model does not fail the whole batch.
        /// </summary>
        private const string LookupScript = "\nconst delay = () => new Promise(resolve => eda.sys_Timer.setTimeoutTimer('repair-library-' + Math.random(), 500, resolve));\nfor (let attempt = 0; attempt < 20; attempt++) {\n  if (await eda.lib_LibrariesList.getLibrariesReadyState() === 'ready') break;\n  if (attempt === 19) throw new Error(repairLanguage === 'zh' ? '系统库尚未就绪。请联网并使用半离线或在线模式。' : 'The system library is not ready. Go online and use semi-offline or online mode.');\n  await delay();\n}\nconst systemLibrary = await eda.lib_LibrariesList.getSystemLibraryUuid();\nif (!systemLibrary) throw new Error(repairLanguage === 'zh' ? '无法访问系统库。' : 'The system library is unavailable.');\nconst same = (a, b) => typeof a === 'string' && typeof b === 'string' && a.trim().toLowerCase() === b.trim().toLowerCase();\nconst search = async (title, pageSize) => {\n  for (let attempt = 0; ; attempt++) {\n    try { return await eda.lib_3DModel.search(title, systemLibrary, undefined, pageSize, 1); }\n    catch (error) {\n      if (attempt >= 8 || (error?.code !== 'DOCUMENT_NOT_READY' && !/DOCUMENT_NOT_READY|尚未初始化|initializ|not ready/i.test(String(error)))) throw error;\n      await delay();\n    }\n  }\n};\nreturn await Promise.all(modelsToCheck.map(async model => {\n  try {\n    if (!model.library) {\n      const existing = await eda.lib_3DModel.get(model.id, systemLibrary);\n      return {state: existing && (!model.title || same(existing.name, model.title)) ? 'valid' : 'unknown-library'};\n    }\n    if (!same(model.library, systemLibrary)) return {state: 'other-library'};\n    if (await eda.lib_3DModel.get(model.id, systemLibrary)) return {state: 'valid'};\n    if (!model.title) return {state: 'missing-title'};\n    const pageSize = 20;\n    const hits = await search(model.title, pageSize);\n    if (!Array.isArray(hits)) return {state: 'error'};\n    const exact = [...new Set(hits.filter(item => same(item.name, model.title) && same(item.libraryUuid, systemLibrary))\n      .map(item => item.uuid).filter(Boolean))];\n    if (hits.length >= pageSize || exact.length > 1) return {state: 'ambiguous'};\n    if (exact.length === 0) return {state: 'not-found'};\n    const replacement = await eda.lib_3DModel.get(exact[0], systemLibrary);\n    if (!replacement || !same(replacement.name, model.title) || !same(replacement.libraryUuid, systemLibrary) || same(exact[0], model.id)) return {state: 'unavailable'};\n    return {state: 'replace', newId: exact[0]};\n  } catch (error) {\n    return {state: 'error'};\n  }\n}));";
        /// <summary>
        /// Anchored with \A and \z, so it accepts exactly 32 hex digits with no trailing newline.
        /// </summary>
        private static readonly Regex ModelId = new Regex("\\A[0-9a-fA-F]{32}\\z");
        private readonly ClientInstall client;
        private readonly string session;
        private readonly string script;
        /// <summary>
        /// The maximum length lifts the serializer's default limit, so large CLI output and large
        /// batch payloads can be read and written.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal EdaCli(ClientInstall client) {
            this.client = client;
            if (client.Executable == null) {
                throw new FileNotFoundException(L.F("找不到 {0}。请安装支持命令行的桌面版，或把安装目录加入 PATH。", "{0} was not found. Install a desktop version with CLI support or add its folder to PATH.", client.Name));
            }
            // Opening the session can be slow, so it gets 30 s. A reply without a sessionId is
            // rejected just below.
            var opened = Call(30000, "open", "--headless", "true") as Dictionary<string, object>;
            session = TextSource.Field(opened, "sessionId");
            if (string.IsNullOrWhiteSpace(session)) {
                throw new IOException(L.T("无法启动本地 EDA 查询会话。", "Could not start a local EDA lookup session."));
            }
            // A GUID in the name keeps concurrent instances from overwriting each other's script
            // file.
            script = Path.Combine(Path.GetTempPath(), "syleza-3d-repair-" + Guid.NewGuid().ToString("N") + ".js");
        }

        /// <summary>
        /// Results are keyed by LookupKey, ignoring case. Dictionary.Add throws on a repeated key,
        /// so callers must pass references that are unique by that key.
        /// </summary>
        internal Dictionary<string, LookupResult> Resolve(List<ModelReference> queries, Action<string> log) {
            var results = new Dictionary<string, LookupResult>(StringComparer.OrdinalIgnoreCase);
            // Sends references in slices of 10. For example, 23 queries run as batches starting at
            // 0, 10 and 20, with sizes 10, 10 and 3.
            for (int start = 0; start < queries.Count; start += 10) {
                List<ModelReference> batch = queries.Skip(start).Take(10).ToList();
                var models = batch.Select(reference => new {
                    library = reference.Library,
                    id = reference.OldId,
                    title = (reference.Title ?? "").Trim()
                });
                // The language and the model list go in as JavaScript constants ahead of the fixed
                // script. The JSON array is also a valid JavaScript literal.
                string code = "const repairLanguage = '" + L.Language + "';\nconst modelsToCheck = " + serializer.Serialize(models) + ";\n" + LookupScript;
                File.WriteAllText(script, code, RepairEngine.Utf8);
                // The process limit of 55 s exceeds the 45 s script timeout passed to the client,
                // so the client can report its own timeout before the process is killed.
                var answers = Call(55000, "invoke", "--session", session, "--code-file", script, "--timeout", "45000") as IList;
                // Answers are matched to the batch by position, which depends on Promise.all
                // keeping the input order.
                if (answers == null || answers.Count != batch.Count) {
                    throw new IOException(L.T("EDA 返回的模型查询结果不完整。", "The EDA client returned an incomplete model lookup result."));
                }
                for (int index = 0; index < batch.Count; index++) {
                    var answer = answers[index] as Dictionary<string, object>;
                    var result = new LookupResult { State = TextSource.Field(answer, "state"), NewId = TextSource.Field(answer, "newId") };
                    // A replace answer must carry a 32-hex-digit id. Every other state only needs
                    // to be non-blank.
                    if (string.IsNullOrWhiteSpace(result.State) || result.State == "replace" && (result.NewId == null || !ModelId.IsMatch(result.NewId))) {
                        throw new IOException(L.T("EDA 返回了无效的模型引用。", "The EDA client returned an invalid model reference."));
                    }
                    results.Add(batch[index].LookupKey, result);
                }
                log(L.F("已查询 {0}/{1} 个不同的模型引用。", "Checked {0}/{1} unique model references.", results.Count, queries.Count));
            }
            return results;
        }

        /// <summary>
        /// A null entry means a project is open but its path cannot be known.
        /// </summary>
        internal List<string> OpenProjectPaths(IEnumerable<ClientInstall> clients) {
            var paths = new List<string>();
            foreach (ClientInstall installed in clients) {
                if (installed.Executable == null) {
                    continue;
                }
                // The client this instance already uses is known to respond, so only other
                // installs get the short doctor check.
                if (installed.Id != client.Id) {
                    try {
                        var doctor = Call(installed, 6000, "doctor") as Dictionary<string, object>;
                        if (!string.Equals(TextSource.Field(doctor, "connected"), "true", StringComparison.OrdinalIgnoreCase)) {
                            // If an unreachable client still shows a window, the projects it has
                            // open are unknown, so a null entry is recorded.
                            if (HasVisibleWindow(installed.ProcessName)) {
                                paths.Add(null);
                            }
                            continue;
                        }
                    } catch (IOException) {
                        if (HasVisibleWindow(installed.ProcessName)) {
                            paths.Add(null);
                        }
                        continue;
                    }
                }
                var sessions = Call(installed, 12000, "session", "list") as IList;
                if (sessions == null) {
                    throw new IOException(L.T("无法核对已打开的 EDA 工程。", "Could not check which EDA projects are open."));
                }
                foreach (object item in sessions) {
                    var entry = item as Dictionary<string, object>;
                    // Skips closed sessions and this instance's own headless lookup session.
                    if (TextSource.Field(entry, "status") == "closed" || TextSource.Field(entry, "sessionId") == session) {
                        continue;
                    }
                    string path = TextSource.Field(entry, "path");
                    if (!string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path)) {
                        paths.Add(Path.GetFullPath(path));
                    } else if (!string.Equals(TextSource.Field(entry, "headless"), "true", StringComparison.OrdinalIgnoreCase)) {
                        paths.Add(null);
                    }
                }
            }
            return paths;
        }

        private static bool HasVisibleWindow(string processName) {
            bool visible = false;
            // Keeps looping after a match so that every Process object returned is disposed.
            foreach (Process process in Process.GetProcessesByName(processName)) {
                using (process) {
                    if (process.MainWindowHandle != IntPtr.Zero) {
                        visible = true;
                    }
                }
            }
            return visible;
        }

        private object Call(int timeout, params string[] args) {
            return Call(client, timeout, args);
        }

        private object Call(ClientInstall installed, int timeout, params string[] args) {
            // Each argument is quoted, so spaces and quotes survive Windows command-line parsing.
            var startInfo = new ProcessStartInfo(installed.Executable, string.Join(" ", args.Select(Quote))) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(startInfo)) {
                // Both streams are read asynchronously before waiting, so a full output pipe
                // cannot stall the child and cause a false timeout.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeout)) {
                    try {
                        process.Kill();
                    } catch (InvalidOperationException) {
                    }
                    throw new IOException(L.F("{0} 命令行响应超时。", "The {0} command timed out.", installed.Name));
                }
                // Allows up to 3 s after exit for the readers to drain the streams.
                if (!Task.WaitAll(new Task[] { output, error }, 3000)) {
                    throw new IOException(L.F("读取 {0} 命令行输出超时。", "Reading {0} command output timed out.", installed.Name));
                }
                string text = output.Result.Trim();
                Dictionary<string, object> response = null;
                // Scans from the last line backwards and stops at the first JSON object that has
                // an ok key, which skips any log lines printed earlier.
                foreach (string line in text.Split('\n').Reverse()) {
                    if (!line.TrimStart().StartsWith("{", StringComparison.Ordinal)) {
                        continue;
                    }
                    try {
                        response = serializer.DeserializeObject(line.Trim()) as Dictionary<string, object>;
                    } catch (ArgumentException) {
                        continue;
                    }
                    if (response != null && response.ContainsKey("ok")) {
                        break;
                    }
                }
                object value;
                // Success needs exit code 0, an ok field that reads as True, and a value key.
                // Anything else becomes an IOException.
                if (process.ExitCode == 0 && response != null && TextSource.Field(response, "ok") == "True" && response.TryGetValue("value", out value)) {
                    return value;
                }
                // Prefers the parsed JSON reply as the error detail, then stderr, then raw stdout.
                // The detail is cut to 650 characters.
                string detail = response != null ? serializer.Serialize(response) : error.Result.Trim();
                if (string.IsNullOrWhiteSpace(detail)) {
                    detail = text;
                }
                if (detail.Length > 650) {
                    detail = detail.Substring(0, 650);
                }
                string message = L.F("{0} 命令行未能完成操作。", "The {0} command did not complete.", installed.Name);
                throw new IOException(message + (string.IsNullOrWhiteSpace(detail) ? L.T(" 请确认桌面版支持命令行。", " Check that your desktop version supports the CLI.") : " " + detail));
            }
        }

        /// <summary>
        /// Doubles the backslashes before a quote and escapes the quote. It also doubles trailing
        /// backslashes so they do not escape the closing quote. For example, C:\dir\ becomes
        /// "C:\dir\\" and say "hi" becomes "say \"hi\"".
        /// </summary>
        private static string Quote(string argument) {
            return "\"" + Regex.Replace(argument, "(\\\\*)\"|(\\\\+)$", match =>
                match.Value.EndsWith("\"", StringComparison.Ordinal)
                    ? match.Groups[1].Value + match.Groups[1].Value + "\\\""
                    : match.Value + match.Value) + "\"";
        }

        /// <summary>
        /// Failures when closing the session are swallowed, so disposal never throws an
        /// IOException.
        /// </summary>
        public void Dispose() {
            try {
                try {
                    Call(8000, "session", "close", "--session", session, "--destroy");
                } catch (IOException) {
                }
            } finally {
                try {
                    File.Delete(script);
                } catch (IOException) {
                }
            }
        }
    }
    internal sealed class LookupResult {
        /// <summary>
        /// Holds one of the state strings returned by the lookup script.
        /// </summary>
        internal string State;
        /// <summary>
        /// Only a replace state is checked to hold a 32-hex-digit id. Other states take whatever
        /// newId the reply carries, usually none.
        /// </summary>
        internal string NewId;
    }
}
