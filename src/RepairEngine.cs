/*
 * Walks a project folder to collect design projects and archives, reads every 3D model reference
 * they hold, and sends each distinct lookup key once to the client's library resolver. Run drives
 * the whole pass: FindProjects lists candidates, Project.Read loads references and fills in
 * missing library and title data, and each lookup state decides whether a reference gets a NewId.
 * Files are written only when apply is set, one project at a time through staged changes. Every
 * log line goes both to the caller's publish callback and to an in-memory report, which is saved
 * into the backup folder after writing. RepairSummary accumulates counts across all stages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DorviNix {
internal static class RepairEngine {
  /// <summary>
  /// Writes no byte order mark and throws on invalid byte sequences instead of substituting
  /// characters.
  /// </summary>
  internal static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
  /// <summary>
  /// Reparse-point directories carrying Offline or either of these flags stay in the walk in
  /// EnumerateDirectories.
  /// </summary>
  private const FileAttributes Pinned=(FileAttributes)0x80000,Unpinned=(FileAttributes)0x100000;
  internal static string DefaultBackupRoot {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SYLEZA-3D-Repair","Backups"); }
  }

  internal static RepairSummary Run(ClientInstall client,List<ClientInstall> clients,string root,string backupRoot,
    bool apply,bool includeArchives,Action<string> publish) {
    // Both paths are made absolute first because Inside and Relative compare plain strings, and
    // Relative needs every project path to start with root.
    root=Path.GetFullPath(root); backupRoot=Path.GetFullPath(backupRoot);
    if(!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
    // The two folders must not nest in either direction, so backups never land inside the tree
    // being scanned or rewritten.
    if(Inside(backupRoot,root)||Inside(root,backupRoot))
      throw new InvalidOperationException(L.T("备份目录和工程目录需要分开放置。","Choose a backup directory outside the project directory."));
    var report=new List<string>();
    // Collecting every line here lets the report file written after the write pass hold the whole
    // run's log.
    Action<string> log=delegate(string line){ report.Add(line); publish(line); };
    var summary=new RepairSummary();
    var projects=FindProjects(root,includeArchives,log,summary);
    log(L.T("找到 "+projects.Count+" 个可扫描工程。","Found "+L.Count(projects.Count,"project or archive","projects and archives")+" to scan."));
    // A read failure marks only that project as Error; it is left out of lookups and writes while
    // the rest continue.
    foreach(Project project in projects) { try { project.Read(); }
      catch(Exception ex){ project.Error=true; summary.Errors++; log(L.F("读取失败  {0}  {1}","Read failed  {0}  {1}",Relative(root,project.Path),ex.Message)); } }
    var unique=projects.Where(p=>!p.Error).SelectMany(p=>p.References).GroupBy(r=>r.LookupKey,StringComparer.OrdinalIgnoreCase)
      .Select(g=>g.First()).ToList();
    foreach(Project project in projects.Where(p=>!p.Error&&p.Unidentified>0)) {
      summary.Unresolved+=project.Unidentified; log(L.F("待确认  {0}  ·  {1} 条引用缺少可核对的模型名称或 ID","Review  {0}  ·  {1} references lack a usable model name or ID",Relative(root,project.Path),project.Unidentified)); }
    // Returns before any client session is opened; unidentified references already counted remain
    // in the summary.
    if(unique.Count==0) { log(L.T("没有找到可查询的 3D 模型引用。","No 3D model references to check.")); return summary; }
    using(var cli=new EdaCli(client)) {
      log(L.F("正在查询 {0} 系统库。查询只使用模型名称和 ID。","Checking the {0} system library using model names and IDs.",client.Name));
      Dictionary<string,LookupResult> lookups=cli.Resolve(unique,log);
      foreach(Project project in projects.Where(p=>!p.Error)) {
        int fixable=0,unresolved=0,foreign=0;
        foreach(ModelReference r in project.References) {
          LookupResult lookup=lookups[r.LookupKey];
          // Example: states replace, valid, not-found and other-library give fixable 1, foreign 1,
          // unresolved 1. Foreign counts appear only in the log line, and any unlisted state
          // counts as unresolved.
          if(lookup.State=="replace") { r.NewId=lookup.NewId; fixable++; }
          else if(lookup.State=="other-library") foreign++;
          else if(lookup.State!="valid") unresolved++;
        }
        summary.Candidates+=fixable; summary.Unresolved+=unresolved;
        string kind=project.IsArchive?L.T("归档","Archive"):L.T("工程","Project");
        string line=L.F("{0}  {1}  ·  可修复 {2} 条，待确认 {3} 条","{0}  {1}  ·  {2} repairable, {3} to review",kind,Relative(root,project.Path),fixable,unresolved);
        if(foreign>0) line+=L.F("，其他库 {0} 条",", {0} from other libraries",foreign);
        log(line);
        if(unresolved>0) {
          // Same filter as the counting loop, grouped by key so a model used ten times prints one
          // line, showing its Title or else its OldId.
          var unresolvedRefs=project.References.Where(r=>{string state=lookups[r.LookupKey].State; return state!="replace"&&state!="valid"&&state!="other-library"; });
          var names=unresolvedRefs.GroupBy(r=>r.LookupKey,StringComparer.OrdinalIgnoreCase);
          foreach(var name in names) log("  "+(name.First().Title??name.First().OldId)+"  ·  "+Describe(lookups[name.Key].State));
        }
      }
      // Dry runs and runs with nothing to fix stop here, before a backup folder name is chosen.
      if(!apply||summary.Candidates==0) return summary;
      // Six GUID characters after the seconds-level timestamp keep two runs started in the same
      // second apart.
      string backupDirectory=Path.Combine(backupRoot,DateTime.Now.ToString("yyyyMMdd-HHmmss",CultureInfo.InvariantCulture)+"-"+
        Guid.NewGuid().ToString("N").Substring(0,6));
      List<string> openPaths=cli.OpenProjectPaths(clients);
      foreach(Project project in projects.Where(p=>!p.Error&&p.References.Any(r=>r.NewId!=null))) {
        string label=Relative(root,project.Path);
        // A null entry means an open project's path is unknown, so every project is skipped. Each
        // skip counts as an error.
        if(openPaths.Any(path=>path==null||project.ContainsPath(path))) { summary.Errors++; log(L.F("跳过已打开的工程  {0}  ·  关闭 EDA 中的工程后可重试。","Skipped open project  {0}  ·  Close it in the EDA client and try again.",label)); continue; }
        try { int files=project.Commit(root,Path.Combine(backupDirectory,"Originals")); summary.UpdatedProjects++;
          summary.UpdatedReferences+=project.References.Count(r=>r.NewId!=null); log(L.F("已修复  {0}  ·  {1} 个文件","Repaired  {0}  ·  {1} files",label,files)); }
        catch(Exception ex) { summary.Errors++; log(L.F("写入失败  {0}  {1}","Write failed  {0}  {1}",label,ex.Message)); }
      }
      if(Directory.Exists(backupDirectory)) { summary.BackupPath=backupDirectory; log(L.F("备份  {0}","Backup  {0}",backupDirectory));
        string[] backupHeader=new[]{L.F("原工程扫描目录：{0}","Original project directory: {0}",root),
          L.T("恢复时先关闭对应工程，再将 Originals 中的文件按相对路径复制回扫描目录。","To restore, close the projects and copy the files in Originals back to the project directory using their relative paths."),""};
        // The report is saved with a byte order mark, unlike Utf8, after a header explaining how
        // to restore.
        File.WriteAllLines(Path.Combine(backupDirectory,"repair-report.txt"),backupHeader.Concat(report),new UTF8Encoding(true)); }
      return summary;
    }
  }

  /// <summary>
  /// Maps a lookup state to a user-facing reason; any unlisted state reads as a generic lookup
  /// failure.
  /// </summary>
  private static string Describe(string state) {
    switch(state) { case "not-found":return L.T("系统库没有同名模型","No model with this name in the system library");
      case "ambiguous":return L.T("无法唯一匹配同名模型","The model name did not yield a unique match");
      case "unavailable":return L.T("同名模型无法读取","The model with this name could not be read");
      case "unknown-library":return L.T("无法确定模型属于哪个库","The model library could not be identified");
      case "missing-title":return L.T("旧引用无法读取且缺少可核对的模型名称","The old reference is unavailable and has no usable model name");
      default:return L.T("库查询失败","Library lookup failed"); } }

  /// <summary>
  /// A directory counts as a project only with exactly one .eprj3 index; several indexes are an
  /// error and none is taken. Archives are taken only when includeArchives is set, otherwise
  /// ignored silently, and legacy extensions are counted as unsupported.
  /// </summary>
  private static List<Project> FindProjects(string root,bool includeArchives,Action<string> log,RepairSummary summary) {
    var list=new List<Project>();
    foreach(string directory in EnumerateDirectories(root,log)) { string[] files; try{ files=Directory.GetFiles(directory); }
      catch(Exception ex) { if(ex is IOException||ex is UnauthorizedAccessException) { summary.Errors++; log(L.F("无法读取目录  {0}  {1}","Could not read directory  {0}  {1}",directory,ex.Message)); continue; } throw; }
      string[] indexes=files.Where(file=>ExtensionIs(file,".eprj3")).ToArray();
      if(indexes.Length==1) list.Add(new Project(indexes[0],false));
      else if(indexes.Length>1) { summary.Errors++; log(L.F("同一目录有多个 .eprj3 索引  {0}","Multiple .eprj3 indexes in one directory  {0}",directory)); }
      foreach(string file in files) { if(includeArchives&&ExtensionIs(file,".epro2")) list.Add(new Project(file,true));
        else if(ExtensionIs(file,".eprj")||ExtensionIs(file,".eprj2")||ExtensionIs(file,".epro")) { summary.Unsupported++; log(L.F("跳过旧格式  {0}","Skipped legacy format  {0}",Relative(root,file))); } } }
    // Sorting makes the log order stable, independent of the stack walk order.
    return list.OrderBy(project=>project.Path,StringComparer.OrdinalIgnoreCase).ToList();
  }

  /// <summary>
  /// Depth-first with an explicit stack; each directory is yielded before its children are listed.
  /// Version-control folders and directory links are skipped. With a null log, listing errors are
  /// rethrown to the caller instead of logged.
  /// </summary>
  internal static IEnumerable<string> EnumerateDirectories(string root,Action<string> log) {
    var pending=new Stack<string>(); pending.Push(root);
    while(pending.Count>0) { string directory=pending.Pop(); yield return directory;
      try { foreach(DirectoryInfo child in new DirectoryInfo(directory).GetDirectories()) { if(child.Name==".git"||child.Name==".svn") continue;
        if((child.Attributes&FileAttributes.ReparsePoint)!=0&&(child.Attributes&(FileAttributes.Offline|Pinned|Unpinned))==0) {
          if(log!=null) log(L.F("跳过目录链接  {0}","Skipped directory link  {0}",child.FullName));
          continue; }
        pending.Push(child.FullName); } }
      catch(Exception ex) { if(log==null||!(ex is IOException||ex is UnauthorizedAccessException)) throw; log(L.F("无法扫描  {0}  {1}","Could not scan  {0}  {1}",directory,ex.Message)); } }
  }
  internal static bool ExtensionIs(string path,string extension) { return String.Equals(Path.GetExtension(path),extension,StringComparison.OrdinalIgnoreCase); }
  internal static bool Inside(string parent,string path) {
    string left=Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
    string right=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
    // Equal paths count as inside; appending the separator stops a folder ending in Proj from
    // matching a sibling ending in Proj2.
    return right.Equals(left,StringComparison.OrdinalIgnoreCase)||right.StartsWith(left+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// Assumes path lies under root: with root C:\Work\ and path C:\Work\a\b.eprj3, the trimmed root
  /// plus one separator is removed, giving a\b.eprj3.
  /// </summary>
  internal static string Relative(string root,string path) { return path.Substring(root.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).Length+1); }
}

internal sealed class RepairSummary {
  internal int Candidates,UpdatedReferences,UpdatedProjects,Unresolved,Errors,Unsupported;
  internal string BackupPath;
  /// <summary>
  /// Apply selects updated counts, otherwise candidate counts; review, error and legacy parts are
  /// appended only when nonzero.
  /// </summary>
  internal string Format(bool apply) {
    string result=apply?L.T("已修复 "+UpdatedProjects+" 个工程、"+UpdatedReferences+" 条引用。","Repaired "+L.Count(UpdatedReferences,"reference","references")+" in "+L.Count(UpdatedProjects,"project","projects")+"."):
      L.T("找到 "+Candidates+" 条可修复的引用。","Found "+L.Count(Candidates,"repairable reference","repairable references")+".");
    if(Unresolved>0) result+=L.F(" 待确认 {0} 条。"," {0} need review.",Unresolved);
    if(Errors>0) result+=L.F(" 失败或暂停 {0} 项。"," {0} failed or were skipped.",Errors);
    if(Unsupported>0) result+= L.F(" 旧格式 {0} 项。"," {0} use legacy formats.",Unsupported);
    return result;
  }
}

internal sealed class Project {
  internal readonly string Path; internal readonly bool IsArchive; internal bool Error;
  private readonly List<DesignFile> files=new List<DesignFile>();
  internal Project(string path,bool archive) { Path=path; IsArchive=archive; }
  internal IEnumerable<ModelReference> References { get { return files.SelectMany(file=>file.Sources).SelectMany(source=>source.References); } }
  internal int Unidentified { get { return files.SelectMany(file=>file.Sources).Sum(source=>source.Unidentified); } }
  /// <summary>
  /// An archive matches only its own file path; a folder project matches any path inside the folder
  /// holding its index.
  /// </summary>
  internal bool ContainsPath(string path) { return IsArchive?String.Equals(Path,path,StringComparison.OrdinalIgnoreCase):RepairEngine.Inside(System.IO.Path.GetDirectoryName(Path),path); }
  internal void Read() {
    // Folder projects read .esch2, .epcb2 and .epan2 files anywhere under their sch, pcb and panel
    // subfolders.
    if(IsArchive) files.Add(new DesignFile(Path,true));
    else { string folder=System.IO.Path.GetDirectoryName(Path);
      foreach(string type in new[]{"sch","pcb","panel"}) { string area=System.IO.Path.Combine(folder,type);
        if(!Directory.Exists(area)) continue;
        foreach(string child in RepairEngine.EnumerateDirectories(area,null))
        foreach(string file in Directory.GetFiles(child))
        if(RepairEngine.ExtensionIs(file,".esch2")||RepairEngine.ExtensionIs(file,".epcb2")||RepairEngine.ExtensionIs(file,".epan2"))
          files.Add(new DesignFile(file,false));
      } }
    // References sharing an OldId borrow missing data from each other. Example: libraries A, null,
    // A give the null one A, while A and B fill nothing. Within each library, a blank title takes
    // the single distinct title, so R1 and a blank become R1 twice.
    foreach(var group in References.GroupBy(reference=>reference.OldId,StringComparer.OrdinalIgnoreCase)) {
      var libraries=group.Select(reference=>reference.Library).Where(library=>library!=null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      if(libraries.Count==1) foreach(ModelReference reference in group.Where(item=>item.Library==null)) reference.Library=libraries[0];
      foreach(var libraryGroup in group.GroupBy(reference=>reference.Library,StringComparer.OrdinalIgnoreCase)) {
        var titles=libraryGroup.Select(reference=>reference.Title).Where(title=>!String.IsNullOrWhiteSpace(title)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if(titles.Count==1) foreach(ModelReference reference in libraryGroup.Where(item=>String.IsNullOrWhiteSpace(item.Title))) reference.Title=titles[0]; }
    }
  }
  /// <summary>
  /// Every change is prepared before any is applied, so a preparation failure leaves all files
  /// untouched. On an apply failure, applied changes are rolled back newest first and rollback
  /// errors are added to the message. Cleanup always runs, and on success the returned count equals
  /// the number of changed files.
  /// </summary>
  internal int Commit(string root,string backupRoot) {
    var changes=files.Where(file=>file.HasChanges).Select(file=>new StagedChange(file,root,backupRoot)).ToList();
    var applied=new List<StagedChange>();
    try { foreach(StagedChange change in changes) change.Prepare(); foreach(StagedChange change in changes) { change.Apply(); applied.Add(change); } }
    catch(Exception ex) { var errors=new List<string>();
      foreach(StagedChange change in applied.AsEnumerable().Reverse()) { try{ change.Rollback(); } catch(Exception rollback){ errors.Add(rollback.Message); } }
      if(errors.Count>0) throw new IOException(ex.Message+L.T("  自动撤回遇到问题，请从备份恢复。","  Automatic rollback failed. Restore from backup.")+String.Join("  ",errors),ex);
      throw; }
    finally { foreach(StagedChange change in changes) change.Clean(); }
    return applied.Count;
  }
}
}
