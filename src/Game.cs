/*
 * Manages a game installation folder. A folder's build is identified by a build-ID file whose
 * second line must equal both a known feed build and the SHA-256 of the installed file list. Files
 * are verified against that list and repaired from another copy or from a downloaded repair index
 * with an optional bundle. InstallOrUpdate inspects the target, checks disk space, gathers core
 * and patch packages into per-build caches beside the root, runs each setup silently in order,
 * re-checks identity, verifies and clears caches. Most steps first call RequireClosed, which stops
 * work while the game, its mod manager or another setup is running.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using CalteLor;
using CalteLor.Csharp;

internal static class Game {
 const string HashList = "SHA256SUMS.txt";
 const string BuildFile = "BUILD-ID.txt";
 /// <summary>
 /// Size cap, in bytes, for both the file list and the repair index. It is applied to the file on
 /// disk and also to the JSON length when the index is parsed.
 /// </summary>
 const int MaxManifestBytes = 64 * 1024 * 1024;
 /// <summary>
 /// Relative path of the profile list that MatchesGameFile accepts through a canonical hash when
 /// its exact hash differs.
 /// </summary>
 const string ProfilePath = "GAMMA/profiles/GAMMA COOP World Expansion/modlist.txt";
 /// <summary>
 /// Uninstall registry subkey that RegisteredRoot searches in both hives and both registry views.
 /// </summary>
 const string CoreUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7E56139B-926D-43E3-A9F0-729A6B019432}_is1";
 /// <summary>
 /// Decimal margin of 3,000,000,000 bytes. It is added to SpaceNeeded and to the temp-drive check
 /// in InstallOrUpdate.
 /// </summary>
 const long StagingMargin = 3L * 1000 * 1000 * 1000;
 /// <summary>
 /// Counted by SpaceNeeded only for a fresh install, when there is no current build.
 /// </summary>
 const long BaseDiskBytes = 123L * 1000 * 1000 * 1000;
 /// <summary>
 /// Launcher run by Play. WaitForSetup also compares process names against this name with its last
 /// four characters (".exe") removed.
 /// </summary>
 internal const string StartExe = "GAMMA-COOP-QuickStart.exe";

 /// <summary>
 /// A missing path counts as empty. A directory counts as empty only with no entries, and a file at
 /// this path is never empty.
 /// </summary>
 internal static bool Empty(string root) {
  Files.NoLinks(root);
  return !File.Exists(root) && (!Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any());
 }
 // null: пустая папка; Build: известная версия; exception: занятая непонятная папка
 internal static Build Identify(string root, Feed feed) { return Identify(root, feed, false); }

 /// <summary>
 /// When allowIncomplete is true, a folder that looks like a partly installed game returns null
 /// instead of throwing. It must hold an Anomaly or GAMMA directory, and then a missing build file,
 /// a non-hash id, a missing list or a list-hash mismatch are all tolerated. Ids not found in the
 /// feed always throw.
 /// </summary>
 static Build Identify(string root, Feed feed, bool allowIncomplete) {
  if (Empty(root)) return null;
  string path = Files.Under(root, BuildFile); Files.NoLinks(path);
  if (allowIncomplete && !File.Exists(path) && !Directory.Exists(path) && HasGameLayout(root)) return null;
  // Build-ID files over 4096 bytes are rejected before reading, so an oversized file is never
  // loaded into memory.
  if (!File.Exists(path) || new FileInfo(path).Length > 4096) throw new InvalidDataException("Папка занята или установка не завершена. Выбери папку рабочей сборки или новую пустую папку.");
  // Only the second line carries the id, and the first line is ignored. A one-line file gives a
  // null id, and with it no build matches.
  string[] lines = File.ReadAllLines(path, Files.Utf8); string id = lines.Length>=2 ? lines[1] : null;
  if (allowIncomplete && !Files.IsHash(id) && HasGameLayout(root)) return null;
  Build build = feed.builds.FirstOrDefault(x=>x.id==id);
  if (build==null) throw new InvalidDataException("Эта сборка не входит в известную цепочку обновлений Domino.");
  string manifest = Files.Under(root, HashList); Files.NoLinks(manifest);
  if (!HasManifest(manifest)) {
   // In the recoverable case a directory named like the list is not tolerated: it falls through to
   // the throw below.
   if (allowIncomplete && !Directory.Exists(manifest)) return null;
   throw new InvalidDataException("Не найдены данные известной установки Domino.");
  }
  // The build id is the SHA-256 of the list itself, so a matching id line with a modified list is
  // still rejected.
  if (Files.Hash(manifest)==build.id) return build;
  if (allowIncomplete) return null;
  throw new InvalidDataException("Версия или список игровых файлов не совпадает с выпуском.");
 }

 static bool HasGameLayout(string root) {
  string anomaly = Files.Under(root,"Anomaly"), gamma = Files.Under(root,"GAMMA");
  Files.NoLinks(anomaly); Files.NoLinks(gamma);
  return Directory.Exists(anomaly) || Directory.Exists(gamma);
 }

 /// <summary>
 /// A list over MaxManifestBytes is treated as absent, both here and in RequireIdentity.
 /// </summary>
 static bool HasManifest(string path) { return File.Exists(path) && new FileInfo(path).Length <= MaxManifestBytes; }

 // Только папка, которая зарегистрирована напрямую или уже была начатой установкой,
 // может считаться неполной. Произвольная занятая папка не будет изменена.
 internal static Build InspectInstallTarget(string root, Feed feed, string registered, out bool recover, string interrupted = null) {
  // Paths are compared exactly as given, ignoring case only, so "D:\X" and "D:\X\" count as
  // different targets.
  bool registeredTarget = string.Equals(root, registered, StringComparison.OrdinalIgnoreCase);
  bool recoverable = registeredTarget || string.Equals(root, interrupted, StringComparison.OrdinalIgnoreCase);
  Build current = Identify(root, feed, recoverable);
  // Recovery is offered only for a recoverable, unidentified, non-empty folder. For example, the
  // registered root holding only an Anomaly directory gives a null build and recover=true.
  recover = (current == null) && recoverable && !Empty(root);
  // While another folder is registered, any unidentified target is refused, including an empty
  // one. A second fresh install elsewhere is not allowed.
  if (current == null && registered != null && !registeredTarget) {
   throw new IOException("На этом ПК уже зарегистрирована сборка Domino. Выбери её папку: " + registered);
  }
  return current;
 }

 internal static void ValidateFreshPath(string root) {
  // Any character above 127 or a length over 85 is rejected. For example, "D:\GAMMA-COOP" (13
  // ASCII characters) passes.
  if (root.Any(c=>c>127) || root.Length>85) throw new IOException("Для установки нужна короткая папка с латинским путём, например D:\\GAMMA-COOP.");
 }

 // Никогда не удаляет существующие данные: частичные файлы переносятся в отдельную папку восстановления.
 internal static string PreserveIncompleteRoot(string root) {
  // The whole folder is moved to a sibling named Domino-Recovery-<UTC time>-<first 8 hex digits of
  // a new GUID>. Staying in the same parent keeps Directory.Move on one volume, and the new path
  // is returned to the caller.
  string exact = Files.LocalPath(root);
  string parent = Path.GetDirectoryName(exact);
  string quarantine = Path.Combine(parent,"Domino-Recovery-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
  Files.NoLinks(exact); Files.NoLinks(quarantine);
  Directory.Move(exact,quarantine);
  return quarantine;
 }

 /// <summary>
 /// Strict form of Identify with no recovery path. It throws unless the id line equals build.id and
 /// the list hashes to build.id.
 /// </summary>
 static void RequireIdentity(string root, Build build) {
  string build_id = Files.Under(root, BuildFile), manifest = Files.Under(root, HashList);
  Files.NoLinks(build_id); Files.NoLinks(manifest);
  if (!File.Exists(build_id) || new FileInfo(build_id).Length>4096 || !HasManifest(manifest)) throw new InvalidDataException("Не найдены данные известной установки Domino.");
  string[] lines = File.ReadAllLines(build_id, Files.Utf8);
  if (lines.Length < 2 || lines[1] != build.id || Files.Hash(manifest) != build.id) throw new InvalidDataException("Версия или список игровых файлов не совпадает с выпуском.");
 }

 /// <summary>
 /// Each line must be a 64-character hash, a tab, then a relative path. Paths are deduplicated
 /// case-insensitively before personal files are dropped, so a duplicated personal path still
 /// throws. A list with only personal files throws as empty.
 /// </summary>
 static List<GameFile> Manifest(string root, Build build) {
  RequireIdentity(root, build);
  // Игровые файлы, которые игрок или его моды могут менять после установки. Они не считаются повреждением.
  HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  List<GameFile> files = new List<GameFile>();
  foreach (string line in File.ReadLines(Files.Under(root, HashList), Files.Utf8)) {
   int tab = line.IndexOf('\t'); if (tab != 64 || !Files.IsHash(line.Substring(0,tab))) throw new InvalidDataException("Повреждён список игровых файлов.");
   // The result of Files.Under is discarded, so the call stays only for whatever checks it makes
   // on the path.
   string path = line.Substring(tab+1); Files.Under(root, path); if(!seen.Add(path))throw new InvalidDataException("Недопустимая запись в списке: "+path);
   if (!IsPersonal(path)) files.Add(new GameFile{path=path,sha=line.Substring(0,tab)});
  }
  if (files.Count==0) throw new InvalidDataException("Список игровых файлов пуст.");
  return files;
 }
 static bool IsPersonal(string path) {
  // Matching is on lowercase text with forward slashes. For example, "GAMMA/Overwrite/x.ini" and
  // "Anomaly/appdata/saves/a.sav" are both skipped.
  string lower = path.ToLowerInvariant();
  // Локальные данные пользователя. Остальные файлы проверяются.
  return lower.StartsWith("anomaly/appdata/") || lower.StartsWith("gamma/overwrite/") || lower.StartsWith("gamma/downloads/")
   || lower == "gamma/modorganizer.ini" || lower == "gamma/mods/domino - immersion compatibility/gamedata/configs/axr_options.ltx"
   || lower == "gamma/mods/complete - community expansion compatibility/gamedata/configs/axr_options.ltx"
   || lower == "anomaly/commandline.txt" || lower.Contains("/saves/") || lower.EndsWith("/user.ltx")
   || lower.EndsWith("/modorganizer.ini");
 }

 /// <summary>
 /// Every entry is checked, and the method does not stop at the first mismatch. The parents set is
 /// shared by all NoLinks calls in this loop.
 /// </summary>
 internal static List<GameFile> Verify(string root, Build build, Action<int,int> progress, CancellationToken token=default(CancellationToken)) {
  List<GameFile> expected = Manifest(root, build), failed = new List<GameFile>();
  HashSet<string> parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  for (int i=0;i<expected.Count;i++) {
   token.ThrowIfCancellationRequested();
   GameFile entry=expected[i]; string path=Files.Under(root,entry.path); Files.NoLinks(path,parents);
   if (!MatchesGameFile(path,entry,build)) failed.Add(entry);
   // Progress is reported at i = 0, 128, 256, …, giving 1, 129, 257, …. The call after the loop
   // always reports a full count.
   if ((i & 127)==0) progress(i+1,expected.Count);
  }
  progress(expected.Count,expected.Count); return failed;
 }

 /// <summary>
 /// A file matches either by exact hash or, for the profile list only, by a canonical hash. The
 /// canonical form keeps the lines that start with "+" and do not end in "_separator", joins them
 /// with "\n" without a trailing newline, and encodes them as UTF-8. For example, "+A", "-B",
 /// "+X_separator", "+C" becomes "+A\n+C".
 /// </summary>
 static bool MatchesGameFile(string path, GameFile entry, Build build) {
  if (!File.Exists(path)) return false;
  if (Files.Hash(path) == entry.sha) return true;
  // Profiles over 4 MiB, or builds without profile_sha256, get no canonical comparison.
  if (entry.path != ProfilePath || build.profile_sha256 == null || new FileInfo(path).Length > 4L*1024*1024) return false;
  string canonical = String.Join("\n", File.ReadLines(path, Files.Utf8).Where(line => line.StartsWith("+", StringComparison.Ordinal) && !line.EndsWith("_separator", StringComparison.OrdinalIgnoreCase)));
  return Files.Hash(Files.Utf8.GetBytes(canonical)) == build.profile_sha256;
 }

 /// <summary>
 /// Restores files from another local copy of the same build, which must pass RequireIdentity. Each
 /// failed entry must appear in this folder's list with the same hash. No full verification
 /// follows, unlike RepairFromRelease.
 /// </summary>
 internal static void Repair(string root, string source, Build build, List<GameFile> failed, Action<int,int> progress, CancellationToken token=default(CancellationToken)) {
  RequireClosed();
  if (root.Equals(source,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Выбери другую копию игры.");
  Dictionary<string,string> manifest=Manifest(root,build).ToDictionary(x=>x.path,x=>x.sha,StringComparer.Ordinal);
  RequireIdentity(source,build);
  for (int i=0;i<failed.Count;i++) {
   token.ThrowIfCancellationRequested();
   GameFile item=failed[i]; string expected;
   if(!manifest.TryGetValue(item.path,out expected) || expected!=item.sha) throw new InvalidDataException("Файл не входит в список ремонта.");
   string src=Files.Under(source,item.path),dst=Files.Under(root,item.path); Files.NoLinks(src);Files.NoLinks(dst);
   // The temporary file sits beside the destination so that Files.Replace works within one
   // directory.
   Directory.CreateDirectory(Path.GetDirectoryName(dst)); string temp=dst+"."+Guid.NewGuid().ToString("N")+".repair";
   try {
    // Overwrite is false, so an existing temporary name makes the copy fail instead of clobbering
    // it.
    File.Copy(src,temp,false); if(Files.Hash(temp)!=expected)throw new InvalidDataException("Копия для восстановления отличается: "+item.path);
    // Running processes are checked again just before the swap, because the copy and the hash may
    // take a long time.
    RequireClosed(); Files.NoLinks(dst); Files.Replace(temp,dst);
   } finally { if(File.Exists(temp))File.Delete(temp); }
   progress(i+1,failed.Count);
  }
 }

 // Loads the repair index, restores each failed file from the release source with SHA-256 checks,
 // then verifies the entire installation.
 internal static int RepairFromRelease(string root, Build build, List<GameFile> failed, Action<int,int> progress, CancellationToken token, Func<Uri,long,CancellationToken,Transfer> open = null, DownloadSpeedLimit speedLimit = null, Action<string,string,long,long> stage = null) {
  // The file list and every failed entry are checked before anything is downloaded. An empty
  // failed list then returns 0 without touching the cache or verifying.
  token.ThrowIfCancellationRequested(); RequireClosed();
  Dictionary<string,string> manifest=Manifest(root,build).ToDictionary(x=>x.path,x=>x.sha,StringComparer.Ordinal);
  foreach (GameFile item in failed) { string sha; if(!manifest.TryGetValue(item.path,out sha)||sha!=item.sha) throw new InvalidDataException("Файл не входит в список ремонта."); }
  if (failed.Count==0) return 0;
  Package index = build.repair_index; if(index==null) throw new IOException("Для версии "+build.version+" в канале нет источника восстановления. Файлы не восстановлены.");
  // The index must be named exactly "repair-index.json", be non-empty, be at most MaxManifestBytes
  // and carry a well-formed hash.
  if(index.name!="repair-index.json"||index.size<=0||index.size>MaxManifestBytes||!Files.IsHash(index.sha256)) throw new InvalidDataException("Неверное описание источника восстановления.");
  // The cache lives at <parent of root>/.DominoDownloads/<build id>/repair, and the index file
  // sits inside it.
  string root_cache = Cache(root,build.id), repair_cache=Files.Under(root_cache,"repair"), index_path=Files.Under(repair_cache,index.name);
  FetchRepair(index,index_path,"Список восстановления",token,open,speedLimit,stage);
  RepairIndex repair; Dictionary<string,RepairFile> by_path = ReadRepairIndex(root,build,manifest,index_path,token,out repair);
  foreach(GameFile item in failed) if(!by_path.ContainsKey(item.path)) throw new InvalidDataException("В источнике восстановления отсутствует файл: "+item.path);
  // With a bundle, one leased stream serves every file by offset. Without one, each file has its
  // own package cached under its hash name.
  int done=0; string bundle_path = repair.bundle==null ? null : Files.Under(repair_cache,repair.bundle.name);
  if(repair.bundle!=null) FetchRepair(repair.bundle,bundle_path,"Пакет восстановления",token,open,speedLimit,stage);
  using (FileStream bundle = repair.bundle==null ? null : Lease(bundle_path,repair.bundle.sha256,repair.bundle.size)) {
  foreach(GameFile item in failed) { token.ThrowIfCancellationRequested(); RepairFile meta=by_path[item.path]; Package p=meta.package;
   string local=Files.Under(repair_cache,p.name);
   // Empty files are never downloaded. They are written locally after checking that the declared
   // hash is the hash of zero bytes.
   if(bundle==null && p.size==0) { if(p.sha256!=Files.Hash(new byte[0])) throw new InvalidDataException("Неверная контрольная сумма пустого файла."); Files.AtomicWrite(local,new byte[0]); }
   else if(bundle==null) FetchRepair(p,local,item.path,token,open,speedLimit,stage);
   // The item hash can be used as the package hash because ReadRepairIndex requires the two to be
   // equal.
   using (FileStream source = bundle==null ? Lease(local,item.sha,p.size) : null) { FileStream input = bundle ?? source;
   string dest=Files.Under(root,item.path); Files.NoLinks(dest); Directory.CreateDirectory(Path.GetDirectoryName(dest)); string tmp=dest+"."+Guid.NewGuid().ToString("N")+".repair";
   try {
    using(FileStream output=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
     // For example, an entry with offset 1000 and size 300 copies bundle bytes 1000 to 1299. A
     // separate package is read from position 0.
     input.Position = bundle==null ? 0 : meta.offset; byte[] buffer=new byte[1024*1024]; long remaining=p.size;
     // Data is copied in chunks of at most 1 MiB. A zero-byte read before the size is reached
     // means the source ended early, and it throws.
     while(remaining>0) { token.ThrowIfCancellationRequested(); int count=input.Read(buffer,0,(int)Math.Min(buffer.Length,remaining)); if(count==0) throw new InvalidDataException("Пакет восстановления прервался: "+item.path); output.Write(buffer,0,count); remaining-=count; }
     output.Flush(true);
    }
    // The written copy is reopened and hashed, so the data on disk is checked, not only what was
    // read.
    using (FileStream written=File.OpenRead(tmp)) { if(Files.Hash(written,token)!=item.sha) throw new InvalidDataException("Повреждены данные восстановления: "+item.path); }
    token.ThrowIfCancellationRequested(); RequireClosed(); Files.NoLinks(dest); Files.Replace(tmp,dest);
   } finally { if(File.Exists(tmp))File.Delete(tmp); }
   }
   done++; progress(done,failed.Count);
  }
  }
  // A full verification follows and reuses the same progress callback, so its counts restart from
  // the beginning. The cache is cleared only when no failures remain, and the cleanup's own
  // failure count is ignored.
  List<GameFile> failures=Verify(root,build,progress,token);
  if(failures.Count!=0) throw new IOException("После восстановления остались повреждённые файлы: "+failures.Count+". Первый: "+failures[0].path);
  ClearRepairCache(root,build);
  return done;
 }

 /// <summary>
 /// Shared by RepairFromRelease and ClearRepairCache, so the descriptor checks are repeated here.
 /// The lease checks size and hash before the JSON is parsed. Parsing is bounded by MaxJsonLength,
 /// a recursion limit of 12 and ReadBounded.
 /// </summary>
 static Dictionary<string,RepairFile> ReadRepairIndex(string root,Build build,Dictionary<string,string> manifest,string index_path,CancellationToken token,out RepairIndex repair) {
  Package index=build.repair_index; if(index==null||index.name!="repair-index.json"||index.size<=0||index.size>MaxManifestBytes||!Files.IsHash(index.sha256)) throw new InvalidDataException("Неверное описание источника восстановления.");
  using (FileStream source=Lease(index_path,index.sha256,index.size)) { token.ThrowIfCancellationRequested(); source.Position=0;
  JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=MaxManifestBytes,RecursionLimit=12};
  repair=serializer.Deserialize<RepairIndex>(Files.Utf8.GetString(Files.ReadBounded(source,MaxManifestBytes)));
  }
  if(repair==null||repair.schema!=1||repair.build_id!=build.id||repair.files==null) throw new InvalidDataException("Список восстановления не соответствует установленной версии.");
  if(repair.bundle!=null) {
   // The bundle name is fixed, its size must be between 1 and 5,000,000,000 bytes, and its hash
   // must be well formed.
   if(repair.bundle.name!="repair-bundle.bin"||repair.bundle.size<=0||repair.bundle.size>5000L*1000*1000||!Files.IsHash(repair.bundle.sha256)) throw new InvalidDataException("Неверное описание пакета восстановления.");
   // Only one source is validated: the drive reference when the url is empty, otherwise the url.
   // Both results are discarded.
   if(String.IsNullOrEmpty(repair.bundle.url)) DriveFile.Parse(repair.bundle.drive); else DownloadSource.StorageAddress(repair.bundle.url);
  }
  Dictionary<string,RepairFile> result=new Dictionary<string,RepairFile>(StringComparer.OrdinalIgnoreCase);
  foreach(RepairFile file in repair.files) { if(file==null)throw new InvalidDataException("Повреждён список восстановления.");
   // Each package must be named by its own hash, and that hash must equal the list entry. Cached
   // files are therefore keyed by content, and identical files share one cache file. Paths
   // repeated case-insensitively are rejected.
   Files.Under(root,file.path); Package package=file.package; string expected; if(!manifest.TryGetValue(file.path,out expected)||result.ContainsKey(file.path)||package==null||package.sha256!=expected||package.name!=expected||package.size<0||package.size>5000L*1000*1000) throw new InvalidDataException("Недопустимый файл восстановления: "+file.path);
   // With a bundle, entries cannot have their own sources. The range check compares against bundle
   // size minus offset to avoid overflow: for a 10,000-byte bundle, offset 9,000 and size 1,500
   // fails because 1,500 > 1,000.
   if(repair.bundle!=null) { if(!String.IsNullOrEmpty(package.url)||!String.IsNullOrEmpty(package.drive)||file.offset<0||file.offset>repair.bundle.size||package.size>repair.bundle.size-file.offset) throw new InvalidDataException("Неверный диапазон файла в пакете восстановления: "+file.path); }
   else if(String.IsNullOrEmpty(package.url)) DriveFile.Parse(package.drive);
   else DownloadSource.StorageAddress(package.url);
   result.Add(file.path,file);
  }
  return result;
 }

 /// <summary>
 /// Returns a failure count. It is 0 when the build has no repair source or the index was never
 /// downloaded. Any listed exception counts as a single failure.
 /// </summary>
 static int ClearRepairCache(string root,Build build) {
  if(build.repair_index==null) return 0;
  string cache=Files.Under(Cache(root,build.id),"repair");
  try {
   Files.NoLinks(cache); string index=Files.Under(cache,"repair-index.json"); Files.NoLinks(index); if(!File.Exists(index)) return 0;
   Dictionary<string,string> manifest=Manifest(root,build).ToDictionary(x=>x.path,x=>x.sha,StringComparer.Ordinal);
   RepairIndex repair; Dictionary<string,RepairFile> items=ReadRepairIndex(root,build,manifest,index,CancellationToken.None,out repair);
   // Packages are deduplicated by name, because entries with identical content share one
   // hash-named file.
   List<Package> packages=items.Values.Select(x=>x.package).GroupBy(x=>x.name).Select(x=>x.First()).ToList();
   if(repair.bundle!=null) packages.Add(repair.bundle);
   int failed=ClearGroup(cache,packages.ToArray());
   // The index and the build's cache folder are removed only when every package file was deleted,
   // so a later run can still read the index to find what is left.
   if(failed!=0) return failed; return ClearGroup(cache,new[]{build.repair_index}) + RemoveEmptyCacheDirectory(Cache(root,build.id));
  } catch(IOException) { return 1; } catch(UnauthorizedAccessException) { return 1; } catch(InvalidDataException) { return 1; } catch(ArgumentException) { return 1; } catch(InvalidOperationException) { return 1; }
 }

 // Downloads one repair package, reporting progress under the given name.
 static void FetchRepair(Package package,string path,string name,CancellationToken token,Func<Uri,long,CancellationToken,Transfer> open,DownloadSpeedLimit speedLimit,Action<string,string,long,long> stage) {
  // The byte callback always uses a fixed stage label and the package size as total. No hold
  // callback is passed, so unlike DownloadGroup nothing stays open afterwards.
  DownloadSource.Fetch(package,path,b=>{if(stage!=null)stage("Загрузка восстановления",name,b,package.size);},token,open,speedLimit,stage==null?null:(l,b)=>stage(l,name,b,package.size),null);
 }

 // Sets steamAppID=480 for every Anomaly executable in Mod Organizer's customExecutables section.
 internal static byte[] SteamLaunchConfiguration(byte[] original){
  // A UTF-8 BOM is detected and skipped for decoding, then restored on output. The strict encoder
  // throws on invalid bytes instead of altering them.
  bool bom=original.Length>=3 && original[0]==0xef && original[1]==0xbb && original[2]==0xbf;
  UTF8Encoding strict=new UTF8Encoding(false,true);
  string text=strict.GetString(original,bom?3:0,original.Length-(bom?3:0));
  // The section runs from its header line up to the next line starting with "[" or to the end of
  // the text. Without that section the input is returned unchanged.
  Match section=Regex.Match(text,@"(?im)^\[customExecutables\]\r?\n[\s\S]*?(?=^\[|\z)");
  if(!section.Success) return original;
  string body=section.Value;
  // Matches lines like "3\binary=C:/x/AnomalyDX11AVX.exe" and captures the entry number 3. Other
  // executables in the section are left alone.
  foreach(Match item in Regex.Matches(body,@"(?im)^(\d+)\\binary=(?:.*[/\\])?AnomalyDX(?:11|10|9|8)(?:AVX)?\.exe\r?$")){
   string pattern="(?m)^"+Regex.Escape(item.Groups[1].Value)+@"\\steamAppID=[^\r\n]*";
   // Exactly one "3\steamAppID=" line must exist for each matched entry. Zero or several matches
   // throw rather than guess.
   if(Regex.Matches(body,pattern).Count!=1)throw new InvalidDataException("В записи Anomaly отсутствует однозначный Steam AppID.");
   body=Regex.Replace(body,pattern,item.Groups[1].Value+@"\steamAppID=480");
  }
  // When nothing changed, including when the value is already 480, the same array is returned.
  if(body==section.Value)return original;
  byte[] result=strict.GetBytes(text.Substring(0,section.Index)+body+text.Substring(section.Index+section.Length));
  return bom ? new byte[]{0xef,0xbb,0xbf}.Concat(result).ToArray() : result;
 }

 /// <summary>
 /// Applies only to builds whose list contains the bridge DLL. Before the config is replaced, a
 /// backup named by the hash of the original is kept; an existing backup must hash the same.
 /// </summary>
 static void PrepareSteamLaunch(string root,Dictionary<string,string> manifest){
  if(!manifest.ContainsKey("Anomaly/bin/domino_coop_bridge.dll")) return;
  string path=Files.Under(root,"GAMMA/ModOrganizer.ini"); Files.NoLinks(path);
  byte[] original=File.ReadAllBytes(path), updated=SteamLaunchConfiguration(original); if(original.SequenceEqual(updated)) return;
  string backups=Files.Under(root,".caltelor/config-backups"); Files.NoLinks(backups); Directory.CreateDirectory(backups);
  string backup=Path.Combine(backups,"ModOrganizer-"+Files.Hash(original)+".ini"); Files.NoLinks(backup);
  if(File.Exists(backup)) { if(Files.Hash(backup)!=Files.Hash(original)) throw new InvalidDataException("Резервная копия настроек отличается."); }
  else using(FileStream output=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.Read)) { output.Write(original,0,original.Length); output.Flush(true); }
  string temp=path+"."+Guid.NewGuid().ToString("N")+".steam-tmp";
  try {
   using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { output.Write(updated,0,updated.Length); output.Flush(true); }
   // The config must still match the bytes that were read, otherwise changes made in the meantime
   // would be lost by the replace.
   RequireClosed(); Files.NoLinks(path); if(Files.Hash(path)!=Files.Hash(original)) throw new IOException("Настройки Mod Organizer изменились во время подготовки запуска.");
   Files.Replace(temp,path);
  } finally { if(File.Exists(temp))File.Delete(temp); }
 }

 /// <summary>
 /// The three launch files are leased, meaning hash-checked against the list and held open for
 /// reading, while the config is edited and the launcher starts. The handles are released once
 /// Process.Start returns.
 /// </summary>
 internal static Process Play(string root, Build build) {
  RequireClosed(); Dictionary<string,string> manifest=Manifest(root,build).ToDictionary(x=>x.path,x=>x.sha,StringComparer.Ordinal);
  List<FileStream> held=new List<FileStream>();
  try {
   foreach(string relative in new[]{StartExe,"GAMMA/ModOrganizer.exe","Anomaly/bin/AnomalyDX11AVX.exe"}) { string expected; if(!manifest.TryGetValue(relative,out expected)) throw new InvalidDataException("Нет записи о файле запуска: "+relative);
    held.Add(Lease(Files.Under(root,relative),expected,null)); }
   PrepareSteamLaunch(root,manifest);
   return Process.Start(new ProcessStartInfo(Files.Under(root,StartExe)){WorkingDirectory=root,UseShellExecute=false});
  } finally { foreach(FileStream item in held)item.Dispose(); }
 }

 /// <summary>
 /// With no waiting callback, a running setup throws instead of being waited for.
 /// </summary>
 internal static void RequireClosed() { WaitForSetup(null,default(CancellationToken)); }

 // Дождаться работы видимой, скрытой или тихой установки, а не только окна с заголовком.
 internal static void WaitForSetup(Action<string> waiting,CancellationToken token) {
  // The current process is excluded by its id. Game, mod manager or launcher processes throw at
  // once, while setup processes are waited on, polling every 500 ms.
  int current;
  using (Process self=Process.GetCurrentProcess()) current=self.Id;
  string reported=null;
  for (;;) {
   token.ThrowIfCancellationRequested();
   string setup=null;
   foreach(Process p in Process.GetProcesses()) { using(p) { try {
    int pid=p.Id; string name=p.ProcessName;
    if(pid!=current) {
     // Only the first setup found is recorded. The waiting callback fires only when that
     // description changes.
     if(name.StartsWith("GAMMA-COOP-Install",StringComparison.OrdinalIgnoreCase) || name.StartsWith("GAMMA-COOP-Update-",StringComparison.OrdinalIgnoreCase)) { if(setup==null) setup=name+" (PID "+pid+")"; }
     else if(name.StartsWith("AnomalyDX",StringComparison.OrdinalIgnoreCase) || name.Equals("ModOrganizer",StringComparison.OrdinalIgnoreCase) || name.Equals(StartExe.Substring(0,StartExe.Length-4),StringComparison.OrdinalIgnoreCase) || name.Equals("GAMMA-COOP",StringComparison.OrdinalIgnoreCase))
      throw new IOException("Закрой "+name+" (PID "+pid+") перед продолжением.");
    }
   } catch (InvalidOperationException) { } } }
   if(setup==null)return;
   if(waiting==null)throw new IOException("Дождись завершения установщика "+setup+".");
   if(setup!=reported)waiting(setup);
   reported=setup; token.WaitHandle.WaitOne(500);
  }
 }
 // Waits until Anomaly from this installation has kept running for two seconds. If QuickStart
 // exits before the game appears, or the timeout passes, the launch is reported as failed.
 internal static void WaitForGame(string root, Process starter, CancellationToken token) {
  // Polls every 250 ms for up to 135 s. Only a process whose main module path equals this
  // installation's executable counts.
  string expected = Files.Under(root,"Anomaly/bin/AnomalyDX11AVX.exe");
  TimeSpan timeout = TimeSpan.FromSeconds(135);
  Stopwatch elapsed = Stopwatch.StartNew(), stable = new Stopwatch(); int? first = null;
  while (elapsed.Elapsed < timeout) {
   token.ThrowIfCancellationRequested();
   int? current = null;
   foreach (Process p in Process.GetProcessesByName("AnomalyDX11AVX")) using(p) { try {
    if (!p.HasExited && String.Equals(p.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) current=p.Id; }
    catch (InvalidOperationException) { }
    catch (System.ComponentModel.Win32Exception) { }
   }
   // The two-second timer restarts whenever the observed process id changes, including when the
   // game disappears, so only one process running steadily for two seconds counts as a start.
   if (current != first) { first=current; stable.Restart(); }
   if (first != null && stable.Elapsed >= TimeSpan.FromSeconds(2)) return;
   // If the starter exited and no game was ever seen, waiting stops early and the launch is
   // reported as failed.
   if (first == null && starter.HasExited) break;
   token.WaitHandle.WaitOne(250);
  }
  // A nonzero exit code from the starter is reported, otherwise a generic message is used.
  string reason = starter.HasExited && starter.ExitCode != 0 ? "QuickStart завершился с кодом "+starter.ExitCode+"." : "Anomaly не запустилась. Проверь окно Mod Organizer 2.";
  throw new IOException(reason+" Журнал: Anomaly\\appdata\\quickstart-log.txt.");
 }

 /// <summary>
 /// Search order is the current user before the local machine, and the 64-bit view before the
 /// 32-bit one. The first value naming an existing directory wins, and missing directories are
 /// skipped.
 /// </summary>
 internal static string RegisteredRoot() {
  foreach (RegistryHive hive in new[] {RegistryHive.CurrentUser, RegistryHive.LocalMachine})
   foreach (RegistryView view in new[] {RegistryView.Registry64, RegistryView.Registry32}) using (RegistryKey root=RegistryKey.OpenBaseKey(hive,view)) using (RegistryKey key=root.OpenSubKey(CoreUninstall)) {
    if(key==null) continue; string location=key.GetValue("InstallLocation") as string; if(String.IsNullOrWhiteSpace(location))continue;
    string path=Files.LocalPath(location);
    if(Directory.Exists(path)) return path;
   }
  return null;
 }

 /// <summary>
 /// For example, root D:\GAMMA-COOP with id X gives D:\.DominoDownloads\X, beside the root rather
 /// than inside it.
 /// </summary>
 static string Cache(string root, string id) { return Path.Combine(Path.GetDirectoryName(root), ".DominoDownloads", id); }

 /// <summary>
 /// Expanded patch bytes are doubled when the temp folder is on the root's drive. For example, a
 /// fresh install with 40 GB still to download and 10 GB of patches on one drive needs 123+40+3+20
 /// = 186 GB.
 /// </summary>
 internal static long SpaceNeeded(string root, Feed feed, Build current, bool localFiles=false) {
  long patchExpanded=Pending(feed,current).Sum(x=>x.patch_expanded_bytes);
  bool sameDrive=String.Equals(Path.GetPathRoot(Path.GetTempPath()),Path.GetPathRoot(root),StringComparison.OrdinalIgnoreCase);
  return (current == null ? BaseDiskBytes : 0) + (localFiles ? 0 : DownloadBytesRemaining(root,feed,current)) + StagingMargin + patchExpanded * (sameDrive ? 2 : 1);
 }

 // Оставшийся объём загрузки учитывает уже докачанные части; готовые файлы не считаются.
 internal static long DownloadBytesRemaining(string root, Feed feed, Build current) {
  long total=0;
  if(current==null) foreach(Package p in feed.core) total+=Remaining(Cache(root,Feed.BaseId),p);
  foreach(Build b in Pending(feed,current)) foreach(Package p in b.PatchPackages) total+=Remaining(Cache(root,b.id),p);
  return total;
 }

 // Размер загружаемых файлов без учета того, что они уже есть локально.
 internal static long DownloadBytes(Feed feed, Build current) {
  // Full sizes are counted even for files already cached, so this total is the denominator for
  // download progress.
  return Pending(feed,current).Sum(x=>x.PatchPackages.Sum(p=>p.size))
   + (current==null ? feed.core.Sum(x=>x.size) : 0);
 }

 /// <summary>
 /// For example, a 1000-byte package with a 400-byte .part file needs 600 more bytes. A complete
 /// file of the exact size needs 0. A .part file larger than the package counts as the full size.
 /// </summary>
 static long Remaining(string cache, Package p) {
  string path=Files.Under(cache,p.name);
  Files.NoLinks(path); Files.NoLinks(path+".part");
  if(File.Exists(path) && new FileInfo(path).Length==p.size) return 0;
  if(File.Exists(path+".part")){ long have=new FileInfo(path+".part").Length; if(have<=p.size) return p.size-have; }
  return p.size;
 }

 internal static IEnumerable<Build> Pending(Feed feed, Build current) {
  // With no current build the chain starts at builds[0] and yields from builds[1]. builds[0] is
  // what the core setup produces, which is why InstallOrUpdate checks the result against it.
  int start=current==null ? 0 : Array.FindIndex(feed.builds,x=>x.id==current.id);
  // As an iterator, this check runs at the first enumeration, not at the call.
  if(start<0)throw new InvalidDataException("Эту версию нельзя обновить из выбранного канала.");
  for(int i=start+1;i<feed.builds.Length;i++) {
   // Если более поздний выпуск обновляется прямо с текущей версии, промежуточные выпуски пропускаются.
   int next=i;
   // The latest later build listing builds[i-1] in upgrades_from wins. For builds A,B,C,D with
   // current A and D upgrading from A, D alone is yielded. Otherwise B is yielded and the search
   // continues from B.
   for(int j=i+1;j<feed.builds.Length;j++) if(feed.builds[j].upgrades_from!=null&&feed.builds[j].upgrades_from.Contains(feed.builds[i-1].id)) next=j;
   yield return feed.builds[next];
   i=next;
  }
 }

 /// <summary>
 /// Looks in the source, then source/group, then the cache. The first directory holding every
 /// package at its exact size is used; only sizes are checked here, and hashes are checked when
 /// RunSetup leases the packages.
 /// </summary>
 internal static string LocalPackageFolder(string source,string group,string cache,Package[] packages){
  foreach(string directory in new[]{source,Files.Under(source,group),cache}){Files.NoLinks(directory);if(Directory.Exists(directory)&&packages.All(package=>{string file=Files.Under(directory,package.name);Files.NoLinks(file);return File.Exists(file)&&new FileInfo(file).Length==package.size;}))return directory;}
  throw new IOException("Нужен полный локальный комплект файлов. Проверь "+packages[0].name+" и остальные части в выбранной папке или в «"+group+"».");
 }
 /// <summary>
 /// A separator is required after the prefix, so "D:\Game2" is not inside "D:\Game".
 /// </summary>
 static bool IsInDirectory(string path,string directory){return path.Equals(directory,StringComparison.OrdinalIgnoreCase)||path.StartsWith(directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}

 internal static int InstallOrUpdate(string root, Feed feed, string logs, Action<string,long,long> downloading, Action<string> applying, Action<int,int> checking, CancellationToken token, Action<string> beginFresh=null, Action<string,string> completedInstall=null, Action<string,int,int,TimeSpan?,PatchIoSample?> unpacking=null, DownloadSpeedLimit speedLimit=null, Action<string,string,long,long> downloadStage=null, Action<string> preservedRoot=null, string interruptedRoot=null, string localSource=null) {
  RequireClosed();
  // The target is inspected once here and again after downloading. Both results must agree before
  // any setup runs.
  bool recover; Build current=InspectInstallTarget(root,feed,RegisteredRoot(),out recover,interruptedRoot);
  bool fresh=(current==null); if(fresh) ValidateFreshPath(root);
  long requiredFree=SpaceNeeded(root,feed,current,localSource!=null);
  if(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace<requiredFree) throw new IOException("Для установки и кеша нужно свободно около "+Math.Ceiling(requiredFree/1e9)+" ГБ.");
  Build[] pending=Pending(feed,current).ToArray();
  // Patch setups unpack into the system temp folder; when it is on another drive, that drive needs
  // room for the largest patch plus a margin.
  long stagingNeed=pending.DefaultIfEmpty().Max(x=>x==null ? 0 : x.patch_expanded_bytes);
  string systemTempDrive=Path.GetPathRoot(Path.GetTempPath());
  // This check applies only when temp is on another drive. Otherwise SpaceNeeded already counts
  // the extra space.
  if(stagingNeed>0 && !String.Equals(systemTempDrive,Path.GetPathRoot(root),StringComparison.OrdinalIgnoreCase) && new DriveInfo(systemTempDrive).AvailableFreeSpace<stagingNeed+StagingMargin) throw new IOException("На диске "+systemTempDrive+" нужно около "+Math.Ceiling((stagingNeed+StagingMargin)/1e9)+" ГБ для временных файлов распаковки.");
  // A local source replaces these cache folders group by group; nothing is copied into the cache.
  string coreCache = fresh ? Cache(root,Feed.BaseId) : null;
  string[] patchCaches = pending.Select(build=>Cache(root,build.id)).ToArray();
  long totalBytes=DownloadBytes(feed,current); long doneBytes=0;
  if(localSource!=null) {
   localSource=Files.LocalPath(localSource);
   string downloads=Path.Combine(Path.GetDirectoryName(root),".DominoDownloads");
   Files.NoLinks(localSource);
   // The source must exist and must not lie inside the root or the shared download folder.
   if(!Directory.Exists(localSource)||IsInDirectory(localSource,root)||IsInDirectory(localSource,downloads)) throw new IOException("Выбери отдельную папку с установочными файлами.");
   if(fresh) coreCache=LocalPackageFolder(localSource,"core",coreCache,feed.core);
   for(int i=0;i<pending.Length;i++) patchCaches[i]=LocalPackageFolder(localSource,"patches",patchCaches[i],pending[i].PatchPackages);
  }
  // Keyed by path. Streams opened during download stay open until the end, and RunSetup skips
  // leasing those it finds here.
  var held=new Dictionary<string,FileStream>(StringComparer.OrdinalIgnoreCase);
  try {
   if(fresh && beginFresh!=null) beginFresh(root);
   if(localSource==null)
   {
    if(fresh) DownloadGroup(coreCache,feed.core,totalBytes,ref doneBytes,downloading,token,speedLimit,downloadStage,held);
    for(int i=0;i<pending.Length;i++) DownloadGroup(patchCaches[i],pending[i].PatchPackages,totalBytes,ref doneBytes,downloading,token,speedLimit,downloadStage,held);
   }
   token.ThrowIfCancellationRequested(); RequireClosed();
   // Downloads can take hours, so the recovery flag and the build id must still match the first
   // inspection.
   bool recoverAfter; Build currentAfter=InspectInstallTarget(root,feed,RegisteredRoot(),out recoverAfter,interruptedRoot); if(recoverAfter!=recover || (currentAfter==null?null:currentAfter.id)!=(current==null?null:current.id)) throw new IOException("Папка игры изменилась во время загрузки.");
   Files.NoLinks(logs); Directory.CreateDirectory(logs);
   if(fresh) {
    Action prepare=null;
    // The incomplete folder is moved aside only inside RunSetup, after all packages are leased,
    // and recoverability is checked once more first.
    if(recover) prepare=delegate { bool stillRecover; InspectInstallTarget(root,feed,RegisteredRoot(),out stillRecover,interruptedRoot); if(!stillRecover) throw new IOException("Папка игры изменилась во время проверки архивов."); string quarantine=PreserveIncompleteRoot(root); if(preservedRoot!=null) preservedRoot(quarantine); };
    RunSetup(root,coreCache,feed.core,Feed.CoreExe,logs,"Распаковка базовой игры","Настройка игры",applying,unpacking,held,prepare);
    // The core setup must produce the first build in the chain, whose id Pending starts from.
    RequireIdentity(root,feed.builds[0]);
   }
   for(int i=0;i<pending.Length;i++) {
    Build build=pending[i];
    RunSetup(root,patchCaches[i],build.PatchPackages,build.patch.name,logs,"Распаковка патча "+build.version,"Применение патча "+build.version,applying,unpacking,held);
    // Each patch must leave exactly its own build. Otherwise the next patch would run on an
    // unknown state.
    RequireIdentity(root,build);
   }
   // Final verification runs unless the last patch setup declares that it verifies the
   // installation itself.
   if(pending.Length==0 || !pending[pending.Length-1].patch.verifies_installation) {
    applying("Проверка установленной игры");
    List<GameFile> failures=Verify(root,feed.Latest,checking);
    if(failures.Count!=0) throw new IOException("Есть повреждённые файлы после установки: "+failures.Count+". Первый: "+failures[0].path);
   }
  } finally { foreach(FileStream file in held.Values) file.Dispose(); }
  applying("Очистка временных файлов");
  // Cleanup failures are returned as a count rather than thrown, because the install has already
  // succeeded.
  int cleanupFailures=ClearVerifiedCache(root,feed,feed.Latest);
  if(completedInstall!=null) completedInstall(root,feed.Latest.version);
  return cleanupFailures;
 }

 // Вызывается после проверки установленной версии: удаляет архивы базы и всех выпусков до неё.
 internal static int ClearVerifiedCache(string root, Feed feed, Build verified) {
  // Deletes the core archives and the patches of builds 1 through the verified build's index, then
  // the repair cache. The shared download folder is removed if empty, and failures are summed.
  RequireIdentity(root,verified); int index=Array.FindIndex(feed.builds,x=>x.id==verified.id); if(index<0)throw new InvalidDataException("Неизвестный выпуск для очистки кеша.");
  int failures=ClearGroup(Cache(root,Feed.BaseId),feed.core);
  for(int i=1;i<=index;i++){Build build=feed.builds[i];failures+=ClearGroup(Cache(root,build.id),build.PatchPackages);}
  failures+=ClearRepairCache(root,verified);
  failures+=RemoveEmptyCacheDirectory(Path.GetDirectoryName(Cache(root,Feed.BaseId)));
  return failures;
 }

 // Загруженные архивы остаются открытыми в held до окончания установки.
 static void DownloadGroup(string folder, Package[] group, long total, ref long completed, Action<string,long,long> progress, CancellationToken token, DownloadSpeedLimit speedLimit, Action<string,string,long,long> stage, Dictionary<string,FileStream> held) {
  foreach(Package package in group) {
   // Progress adds earlier packages' sizes. For example, with 30 of 100 bytes done, 10 bytes into
   // the next package reports 40/100.
   token.ThrowIfCancellationRequested(); string dest=Files.Under(folder,package.name); long before=completed;
   try { DownloadSource.Fetch(package,dest,b=>progress(package.name,before+b,total),token,null,speedLimit,stage==null?null:(label,b)=>stage(label,package.name,before+b,total),file=>held.Add(dest,file)); }
   catch(DownloadInterruptedException ex) { throw new DownloadInterruptedException(package.name+"\n"+ex.Message,ex,null,true); }
   // The full declared size is added, whether the bytes were downloaded now or already cached.
   completed += package.size;
  }
 }

 // A share-read handle keeps the file from being replaced while it is in use; size and hash are checked on open.
 static FileStream Lease(string path, string hash, long? size) {
  // A null size skips the length check. Hashing moves the stream position, so callers set Position
  // before reading.
  Files.NoLinks(path); FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024,FileOptions.SequentialScan);
  try {
   if(size.HasValue && size.Value!=stream.Length || Files.Hash(stream)!=hash) throw new InvalidDataException("Контрольная сумма изменилась: "+path);
   return stream;
  } catch { stream.Dispose(); throw; }
 }

 /// <summary>
 /// Runs one setup executable silently with the root as its target directory, after leasing every
 /// package it needs. A prepare step, if given, runs after the leases and must leave the root
 /// empty. A nonzero exit code throws with the newest new error report, or with the exit code.
 /// </summary>
 static void RunSetup(string root, string folder, Package[] group, string exe, string logs, string unpackStep, string postInstallStep, Action<string> applying, Action<string,int,int,TimeSpan?,PatchIoSample?> unpacking, Dictionary<string,FileStream> held, Action prepare=null) {
  // Проверить и удерживать все архивы группы до запуска установщика.
  List<FileStream> keep=new List<FileStream>();
  try {
   RequireClosed(); Files.NoLinks(root); applying("Проверка пакетов перед установкой");
   foreach(Package package in group) { string path=Files.Under(folder,package.name); Files.NoLinks(path); if(!held.ContainsKey(path))keep.Add(Lease(path,package.sha256,package.size)); }
   if(prepare!=null) { RequireClosed(); prepare(); if(!Empty(root)) throw new IOException("Папка установки снова занята."); }
   string log = Path.Combine(logs, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+exe+".log");
   // Silent, no-restart, no-cancel switches, plus the target directory and a per-run log file
   // named with millisecond time.
   string args="/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RESTARTEXITCODE=3010 /NOCANCEL /NOICONS /TASKS= /DIR=\"" + root + "\" /LOG=\"" + log + "\"";
   // Error reports present before the run are remembered so only new ones explain a failure.
   HashSet<string> previousReports=SetupReports(root);
   applying(unpackStep);
   using (Process p=Process.Start(new ProcessStartInfo(Files.Under(folder,exe),args){UseShellExecute=false,WorkingDirectory=folder}))
   using (PatchActivity activity = unpacking!=null && exe!=Feed.CoreExe ? new PatchActivity() : null) {
    if(unpacking==null) p.WaitForExit();
    else {
     InnoInstallProgress innoProgress=new InnoInstallProgress();
     // The total comes from the package's unpack_files, or otherwise from a lookup by the setup's
     // hash.
     Package setup=group.Single(x=>x.name==exe); int total=setup.unpack_files>0 ? setup.unpack_files : InnoInstallProgress.TotalFiles(setup.sha256), last=0;
     int lastSecond=-1; Stopwatch phase=new Stopwatch(); if(total>0) unpacking(unpackStep,0,total,null,null);
     // The log is read every 500 ms. Until extraction finishes, changed counts are reported under
     // the unpack step. After that, one report per second carries elapsed time and an optional
     // activity sample from patch setups.
     while(!p.WaitForExit(500)) { int extracted=innoProgress.Poll(log); if(innoProgress.Extracted) { if(!phase.IsRunning)phase.Start(); int second=(int)phase.Elapsed.TotalSeconds; if(second!=lastSecond) { TimeSpan elapsed=phase.Elapsed; PatchIoSample? sample=activity!=null ? activity.Poll(p.Id,elapsed) : null; unpacking(postInstallStep,extracted,total,elapsed,sample); lastSecond=second; } } else if(extracted!=last) { unpacking(unpackStep,extracted,total,null,null); last=extracted; } }
    }
    if(p.ExitCode!=0) { string reason=SetupFailureReason(root,previousReports); throw new IOException("Обновление не завершено. "+(reason ?? "Установщик вернул код "+p.ExitCode+".")+"\nЖурнал: "+log); }
   }
  } finally { foreach(FileStream stream in keep) stream.Dispose(); }
 }

 /// <summary>
 /// Collects the .txt reports under .domino-update/errors. Read errors leave the set empty or
 /// partial.
 /// </summary>
 static HashSet<string> SetupReports(string root) {
  HashSet<string> result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  try { string folder=Files.Under(root,".domino-update/errors"); Files.NoLinks(folder); if(Directory.Exists(folder))foreach(string path in Directory.EnumerateFiles(folder,"*.txt"))result.Add(path); }
  catch(IOException) { } catch(UnauthorizedAccessException) { }
  return result;
 }

 static string SetupFailureReason(string root, HashSet<string> previous) {
  // Newest reports come first. Files over 64 KiB are skipped, and the first non-blank line is
  // returned, cut to 1000 characters.
  foreach(string path in SetupReports(root).Where(p=>!previous.Contains(p)).OrderByDescending(File.GetLastWriteTimeUtc)) {
   try { Files.NoLinks(path); if(new FileInfo(path).Length>64*1024)continue; string line=File.ReadLines(path,Files.Utf8).FirstOrDefault(l=>!String.IsNullOrWhiteSpace(l)); if(line!=null)return line.Length>1000?line.Substring(0,1000):line; }
   catch(IOException) { } catch(UnauthorizedAccessException) { }
  }
  return null;
 }

 static int ClearGroup(string folder, Package[] group) {
  int failures=0;
  // Each package and its .part file count separately, so one package can add two failures.
  foreach(Package package in group) foreach(string name in new[]{package.name,package.name+".part"}) { string path=Files.Under(folder,name); try { Files.NoLinks(path); if(File.Exists(path)) File.Delete(path); } catch(IOException) { failures++; } catch(UnauthorizedAccessException) { failures++; } catch(InvalidDataException) { failures++; } }
  return failures + RemoveEmptyCacheDirectory(folder);
 }

 static int RemoveEmptyCacheDirectory(string folder) {
  // A missing folder counts as success, and a folder that is not empty is left in place.
  try { Files.NoLinks(folder); if(Directory.Exists(folder)&&!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); return 0; }
  catch(IOException) { return 1; } catch(UnauthorizedAccessException) { return 1; } catch(InvalidDataException) { return 1; }
 }
}
