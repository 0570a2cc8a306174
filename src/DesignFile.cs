/*
 * Loads a design project, either a plain text file or a zip archive of design entries, finds the
 * 3D model identifiers in its line records, and writes chosen identifiers back into the bytes.
 * DesignFile reads the bytes once, makes one TextSource per design text, and rebuilds plain bytes
 * or a whole new archive from them. TextSource scans each record while tracking character offsets,
 * turning each model value it can pin to one spot into a ModelReference and counting the rest as
 * unidentified. A caller sets NewId on references, and StagedChange then backs up the original,
 * stages the rebuilt bytes next to the file and swaps them in, checking the disk content before
 * each step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DorviNix {

    /// <summary>
    /// Holds the file's bytes exactly as read, and every later check and rebuild compares against
    /// or copies from these bytes rather than rereading the disk.
    /// </summary>
    internal sealed class DesignFile {
        internal readonly string Path;
        internal readonly byte[] Original;
        private readonly bool archive;
        internal readonly List<TextSource> Sources = new List<TextSource>();

        internal DesignFile(string path, bool isArchive) {
            Path = path;
            archive = isArchive;
            // The whole file is read up front, so Original is the baseline that StagedChange later
            // uses to detect edits made after scanning.
            Original = File.ReadAllBytes(path);
            if (!archive) {
                Sources.Add(new TextSource(null, Original));
                return;
            }
            using (MemoryStream memory = new MemoryStream(Original, false))
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Read)) {
                // Only entries with the .epru extension are scanned as design text; every other
                // entry is carried over unchanged by Build.
                List<ZipArchiveEntry> entries = zip.Entries.Where(entry => RepairEngine.ExtensionIs(entry.Name, ".epru")).ToList();
                // Duplicate full names are rejected here because Build maps changed sources by
                // entry name, and two entries under one name could not be told apart there.
                if (entries.Count == 0 || entries.Select(entry => entry.FullName).Distinct(StringComparer.Ordinal).Count() != entries.Count)
                    throw new InvalidDataException(L.T("归档中缺少设计数据，或设计条目重名。", "The archive has missing or duplicate design entries."));
                foreach (ZipArchiveEntry entry in entries) {
                    using (MemoryStream buffer = new MemoryStream())
                    using (Stream stream = entry.Open()) {
                        stream.CopyTo(buffer);
                        Sources.Add(new TextSource(entry.FullName, buffer.ToArray()));
                    }
                }
            }
        }

        /// <summary>
        /// True once any reference in any source has a NewId set.
        /// </summary>
        internal bool HasChanges => Sources.Any(source => source.HasChanges);

        /// <summary>
        /// A plain file is rebuilt from its single source, while an archive is recreated entry by
        /// entry in the original order, so only edited design entries differ in content.
        /// </summary>
        internal byte[] Build() {
            if (!archive) return Sources[0].Build();
            Dictionary<string, TextSource> changed = Sources.Where(item => item.HasChanges)
                .ToDictionary(source => source.EntryName, StringComparer.Ordinal);
            using (MemoryStream input = new MemoryStream(Original, false))
            using (ZipArchive source = new ZipArchive(input, ZipArchiveMode.Read))
            using (MemoryStream output = new MemoryStream()) {
                // The archive is opened with leaveOpen set because its central directory is only
                // written when it is disposed, and the output stream must still be readable
                // afterwards for ToArray.
                using (ZipArchive target = new ZipArchive(output, ZipArchiveMode.Create, true)) {
                    foreach (ZipArchiveEntry entry in source.Entries) {
                        ZipArchiveEntry copy = target.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                        copy.LastWriteTime = entry.LastWriteTime;
                        // Entries of length zero, such as folder entries, are created with their
                        // name and time but never opened, so they stay empty.
                        if (entry.Length == 0) continue;
                        using (Stream writeTo = copy.Open()) {
                            TextSource replacement;
                            if (changed.TryGetValue(entry.FullName, out replacement)) {
                                byte[] bytes = replacement.Build();
                                writeTo.Write(bytes, 0, bytes.Length);
                            } else using (Stream readFrom = entry.Open()) readFrom.CopyTo(writeTo);
                        }
                    }
                }
                // Runs after the target archive is disposed, so the returned bytes include the
                // finished zip directory.
                return output.ToArray();
            }
        }
    }

    /// <summary>
    /// Writes one file's rebuilt bytes safely: Prepare makes the backup and stages the new bytes,
    /// Apply swaps them in, Rollback restores the original, and Clean removes any leftover staging
    /// file.
    /// </summary>
    internal sealed class StagedChange {
        private readonly DesignFile source;
        private readonly string backup;
        private readonly string temporary;
        private byte[] replacement;
        internal StagedChange(DesignFile file, string root, string backups) {
            source = file;
            // The backup mirrors the file's location relative to root under the backups folder, so
            // files with the same name in different folders do not collide.
            backup = Path.Combine(backups, RepairEngine.Relative(root, file.Path));
            // The staging file sits next to the target with a random suffix, so File.Replace works
            // within one folder and concurrent changes get distinct names.
            temporary = file.Path + ".syleza-3d-" + Guid.NewGuid().ToString("N") + ".tmp";
        }
        /// <summary>
        /// Refuses to continue if the disk no longer matches the scanned bytes, and builds the
        /// replacement before writing anything, so a build failure leaves no backup or staging
        /// file.
        /// </summary>
        internal void Prepare() {
            VerifyContent(source.Original);
            replacement = source.Build();
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            // CreateNew throws if a backup already exists at this path, so an earlier backup is
            // never overwritten.
            using (FileStream stream = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(source.Original, 0, source.Original.Length);
            Stage(replacement);
        }
        /// <summary>
        /// The check is repeated just before the swap because the file could have been edited
        /// between Prepare and Apply.
        /// </summary>
        internal void Apply() {
            VerifyContent(source.Original);
            // File.Replace moves the staged file over the target, which consumes the staging name
            // and frees it for a later Rollback.
            File.Replace(temporary, source.Path, null);
        }
        internal void Rollback() {
            // Rollback only succeeds after Apply: it expects the disk to hold the rebuilt bytes,
            // and Stage would fail if the staging file from Prepare were still present.
            VerifyContent(replacement);
            Stage(source.Original);
            File.Replace(temporary, source.Path, null);
        }
        private void VerifyContent(byte[] expected) {
            if (!File.ReadAllBytes(source.Path).SequenceEqual(expected))
                throw new IOException(L.F("扫描后文件发生了变化：{0}", "The file changed after scanning: {0}", source.Path));
        }
        private void Stage(byte[] bytes) {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the staged bytes to disk before File.Replace swaps them in.
                stream.Flush(true);
            }
        }
        /// <summary>
        /// Deletion errors are ignored, so Clean can be called after success, failure or rollback
        /// alike.
        /// </summary>
        internal void Clean() { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Decoded text of one design file or archive entry, with every model reference found in it and
    /// a count of model values whose position could not be pinned down.
    /// </summary>
    internal sealed class TextSource {
        internal readonly string EntryName;
        internal readonly List<ModelReference> References = new List<ModelReference>();
        internal int Unidentified { get; private set; }
        private readonly string text;
        /// <summary>
        /// The lookbehind skips quotes escaped with a backslash, so a key written inside another
        /// JSON string is not matched; the id group holds 32 hex digits and the optional library
        /// group another 32 after a bar.
        /// </summary>
        private static readonly Regex Embedded = new Regex("(?<!\\\\)\"3D Model\"\\s*:\\s*\"(?<id>[0-9a-fA-F]{32})(?:\\|(?<library>[0-9a-fA-F]{32}))?\"");
        private static readonly Regex Attribute = new Regex("(?<!\\\\)\"value\"\\s*:\\s*\"(?<id>[0-9a-fA-F]{32})(?:\\|(?<library>[0-9a-fA-F]{32}))?\"");
        private const string ModelKey = "3D Model", TitleKey = "3D Model Title";
        internal TextSource(string entryName, byte[] data) {
            EntryName = entryName;
            // All reference offsets are character positions in this decoded text, and Build
            // rewrites the same text, so the offsets stay valid.
            text = RepairEngine.Utf8.GetString(data);
            Scan();
        }
        internal bool HasChanges => References.Any(reference => reference.NewId != null);

        /// <summary>
        /// Copies the text and splices each NewId over its OldId in order of position. For example,
        /// with an OldId at Start 2 the output gets text[0..2), then NewId, and copying resumes at
        /// 2 plus the OldId length.
        /// </summary>
        internal byte[] Build() {
            StringBuilder output = new StringBuilder(text.Length);
            int position = 0;
            foreach (ModelReference reference in References.Where(item => item.NewId != null).OrderBy(item => item.Start)) {
                // A reference that starts before the end of the previous one, or whose text no
                // longer equals OldId, aborts the whole rebuild instead of writing corrupt output.
                if (reference.Start < position || !text.Substring(reference.Start, reference.OldId.Length).Equals(reference.OldId, StringComparison.Ordinal))
                    throw new InvalidDataException(L.T("模型引用发生重叠或格式变化。", "Model references overlap or have changed format."));
                output.Append(text, position, reference.Start - position).Append(reference.NewId);
                position = reference.Start + reference.OldId.Length;
            }
            output.Append(text, position, text.Length - position);
            return RepairEngine.Utf8.GetBytes(output.ToString());
        }

        /// <summary>
        /// Each line is a record of the form header||body|, with JSON on both sides of the
        /// separator; records are collected per document, where a DOCHEAD line starts each new
        /// document, and a later record with the same id replaces an earlier one.
        /// </summary>
        private void Scan() {
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            Dictionary<string, ModelReference> embedded = new Dictionary<string, ModelReference>();
            Dictionary<string, ModelAttribute> attributes = new Dictionary<string, ModelAttribute>();
            string documentType = null;
            using (StringReader reader = new StringReader(text)) {
                string line;
                int offset = 0;
                while ((line = reader.ReadLine()) != null) {
                    int bodyStart = offset;
                    offset += line.Length;
                    // ReadLine drops the line break, so the break is skipped here by hand, one CR
                    // and one LF, to keep offset equal to the start of the next line in text.
                    if (offset < text.Length && text[offset] == '\r') offset++;
                    if (offset < text.Length && text[offset] == '\n') offset++;
                    int separator = line.IndexOf("||", StringComparison.Ordinal);
                    if (separator < 0) continue;
                    // The byte order mark is trimmed only from the header; offsets still use
                    // separator, which is counted in the untrimmed line.
                    string header = line.Substring(0, separator).TrimStart('\uFEFF');
                    string body = line.Substring(separator + 2).TrimEnd();
                    // Empty or null bodies are deletion records and DOCHEAD lines start documents,
                    // so these lines are parsed even when they do not mention a model.
                    bool maybeDocument = header.Contains("\"DOCHEAD\"") || body.Length <= 1 || body == "null|" || body == "null";
                    // Any other line without the text 3D Model is skipped before JSON parsing;
                    // title attributes still pass because their key contains that text.
                    if (!maybeDocument && !line.Contains(ModelKey)) continue;
                    Dictionary<string, object> descriptor = json.Deserialize<Dictionary<string, object>>(header);
                    string type = Field(descriptor, "type"), id = Field(descriptor, "id");
                    // A deletion record drops anything pending under its id, so a model added and
                    // later deleted is neither reported nor counted.
                    if (body.Length == 0 || body == "|" || body == "null|" || body == "null") {
                        if (id != null) { attributes.Remove(id); embedded.Remove(id); }
                        continue;
                    }
                    // A body that is not a deletion must end with a bar, and a record without one
                    // stops the scan with an error.
                    if (!body.EndsWith("|", StringComparison.Ordinal)) throw new InvalidDataException(L.T("工程的设计记录缺少结束标记。", "A project design record is missing its terminator."));
                    body = body.Substring(0, body.Length - 1);
                    Dictionary<string, object> payload = json.DeserializeObject(body) as Dictionary<string, object>;
                    // A new document head closes the previous document, so attribute grouping and
                    // counting never mix records from two documents.
                    if (type == "DOCHEAD") {
                        FinishDocument(embedded, attributes);
                        documentType = Field(payload, "docType");
                        continue;
                    }
                    if (payload == null) continue;
                    long ticket;
                    // A missing or unparsable ticket leaves the value at 0.
                    long.TryParse(Field(descriptor, "ticket"), out ticket);
                    if (type == "ATTR") {
                        string key = Field(payload, "key"), parent = Field(payload, "parentId");
                        // Attributes without a parent in a footprint document belong to the
                        // footprint itself, so they are grouped under a synthetic parent that
                        // cannot clash with a real id.
                        if (string.IsNullOrEmpty(parent) && documentType == "FOOTPRINT") parent = "\0footprint";
                        if (!string.IsNullOrEmpty(parent) && (key == ModelKey || key == TitleKey)) {
                            string value = Field(payload, "value");
                            // Attributes are keyed by record id, or by parent and key when there
                            // is no id, so a newer record for the same key replaces the pending
                            // one. Only model attributes get a located reference; titles just
                            // supply a value.
                            attributes[id ?? parent + "\0" + key] = new ModelAttribute {
                                Key = key, Parent = parent, Value = value, Ticket = ticket,
                                Reference = key == ModelKey ? Locate(Attribute, body, bodyStart + separator + 2, value, null) : null
                            };
                        }
                        continue;
                    }
                    // Embedded models are read only from COMPONENT records, and from META records
                    // in DEVICE or FOOTPRINT documents.
                    if (type != "COMPONENT" && (type != "META" || (documentType != "DEVICE" && documentType != "FOOTPRINT"))) continue;
                    // The model field may sit on the payload itself or inside its attributes or
                    // attrs object.
                    Dictionary<string, object>[] containers = { payload, ObjectField(payload, "attributes"), ObjectField(payload, "attrs") };
                    List<Dictionary<string, object>> containersWithModel = containers.Where(item => !string.IsNullOrWhiteSpace(Field(item, ModelKey))).ToList();
                    if (containersWithModel.Count == 0) continue;
                    ModelReference record = null;
                    // If more than one container names a model, the record stays null and is later
                    // counted as unidentified.
                    if (containersWithModel.Count == 1) {
                        record = Locate(Embedded, body, bodyStart + separator + 2,
                            Field(containersWithModel[0], ModelKey), Field(containersWithModel[0], TitleKey));
                    }
                    // A null record is stored too, so FinishDocument counts it; META records
                    // without an id are keyed by line offset so they stay distinct.
                    embedded[id ?? "meta:" + bodyStart] = record;
                }
            }
            // Closes the last document, which has no later DOCHEAD to do it.
            FinishDocument(embedded, attributes);
        }

        /// <summary>
        /// Reports every pending embedded record, then keeps one model per parent from its
        /// attributes, and clears both maps for the next document.
        /// </summary>
        private void FinishDocument(Dictionary<string, ModelReference> embedded, Dictionary<string, ModelAttribute> attributes) {
            foreach (ModelReference reference in embedded.Values) AddReference(reference);
            foreach (IGrouping<string, ModelAttribute> group in attributes.Values.GroupBy(item => item.Parent, StringComparer.Ordinal)) {
                // The newest ticket comes first; OrderByDescending is stable, so equal tickets
                // keep the order in which they were read.
                List<ModelAttribute> models = group.Where(item => item.Key == ModelKey).OrderByDescending(item => item.Ticket).ToList();
                // A parent whose newest model value is blank has no model, so it is skipped
                // without being counted.
                if (models.Count == 0 || string.IsNullOrWhiteSpace(models[0].Value)) continue;
                List<ModelAttribute> titles = group.Where(item => item.Key == TitleKey).OrderByDescending(item => item.Ticket).ToList();
                ModelReference reference = models[0].Reference;
                // Newest entries with equal tickets but different values leave the model
                // undecided, as does a value that could not be located in its record.
                if (Conflicts(models) || Conflicts(titles) || reference == null) Unidentified++;
                else {
                    if (titles.Count > 0) reference.Title = titles[0].Value;
                    AddReference(reference);
                }
            }
            embedded.Clear(); attributes.Clear();
        }
        /// <summary>
        /// Every entry that ties with the newest ticket is compared with the newest entry.
        /// </summary>
        private static bool Conflicts(List<ModelAttribute> entries) {
            return entries.Any(item => item.Ticket == entries[0].Ticket && item.Value != entries[0].Value);
        }
        private void AddReference(ModelReference reference) { if (reference == null) Unidentified++; else References.Add(reference); }
        private static ModelReference Locate(Regex pattern, string body, int start, string value, string title) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // A match counts only if its id, plus a bar and the library when present, equals the
            // value exactly and with case, so another model in the same body does not count.
            List<Match> matches = pattern.Matches(body).Cast<Match>().Where(match => value.Equals(match.Groups["id"].Value + (match.Groups["library"].Success ? "|" + match.Groups["library"].Value : ""), StringComparison.Ordinal)).ToList();
            // Zero or several matches leave the position undecided, and null is returned.
            if (matches.Count != 1) return null;
            Match found = matches[0];
            // Start is shifted from the body into the whole text; for example, a body starting at
            // offset 100 with the id group at index 14 gives Start 114, and only the id, never the
            // library, is rewritten.
            return new ModelReference { Start = start + found.Groups["id"].Index, OldId = found.Groups["id"].Value,
                Library = found.Groups["library"].Success ? found.Groups["library"].Value : null, Title = title };
        }
        /// <summary>
        /// Returns null for a null map, a missing key or a null value, and formats other values
        /// with the invariant culture.
        /// </summary>
        internal static string Field(Dictionary<string, object> map, string key) {
            object value;
            return map == null || !map.TryGetValue(key, out value) || value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A value that is not a JSON object gives null, so the containers array can hold nulls,
        /// which Field accepts.
        /// </summary>
        private static Dictionary<string, object> ObjectField(Dictionary<string, object> map, string key) {
            object value;
            return map.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        /// <summary>
        /// One pending model or title attribute, with the parent it belongs to and the ticket used
        /// to pick the newest.
        /// </summary>
        private sealed class ModelAttribute {
            internal string Key, Parent, Value;
            internal long Ticket;
            internal ModelReference Reference;
        }
    }

    /// <summary>
    /// One model identifier occurrence; a non-null NewId marks it for rewriting by
    /// TextSource.Build.
    /// </summary>
    internal sealed class ModelReference {
        /// <summary>
        /// Character offset of OldId in the decoded text of its source.
        /// </summary>
        internal int Start;
        internal string OldId, Library, Title, NewId;
        /// <summary>
        /// A null library becomes empty here; for example, library L, old id A and title " T " give
        /// "L|A|T".
        /// </summary>
        internal string LookupKey => Library + "|" + OldId + "|" + (Title ?? "").Trim();
    }
}
