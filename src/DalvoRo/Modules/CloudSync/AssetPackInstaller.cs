/*
 * Installs a ZIP asset pack into a user-data root and a content-mods root, with journal-based
 * crash recovery. Validate checks the archive hash, the assets.json manifest, and each entry's
 * size and SHA-256. Install then stages each destination group in a fresh directory and writes an
 * uncommitted journal. It moves each old directory aside as ".old", swaps the staged one into
 * place, re-verifies the live files and marks the journal committed. Finish deletes backups after
 * a commit or restores them before one, and RecoverJournal replays it for a journal left by an
 * interrupted run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalvoRo.Modules.CloudSync;
internal static class AssetPackInstaller {
 /// <summary>
 /// Shared by the manifest and the install journal, so both are read case-insensitively and written
 /// camel-cased and indented.
 /// </summary>
 internal static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true};
 /// <summary>
 /// 1073741824 is 1 GiB. It bounds the archive, each record and the running total of declared
 /// record sizes.
 /// </summary>
 internal const long MaxBytes=1073741824L;
 /// <summary>
 /// Accepts only 64 lowercase hex characters, the format produced by both Hash overloads.
 /// </summary>
 internal static bool IsHash(string? s)=>s is not null&&Regex.IsMatch(s,"^[a-f0-9]{64}$");
 internal static string Hash(string path){using var stream=File.OpenRead(path);using var sha=SHA256.Create();return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();}
 /// <summary>
 /// Builds and disposes its own AssetFileSystem for a single checked lookup.
 /// </summary>
 internal static string SafePath(string root,string relative){using var fs=new AssetFileSystem();return fs.CheckedPath(fs.Root(root,false),relative);}
 internal static void ValidateRelative(string relative){
  // Rejects a path before its segments are checked: empty, over 4096 characters, over 32 segments,
  // any backslash or colon, or a leading slash.
  if(string.IsNullOrEmpty(relative)||relative.Length>4096||relative.Split('/').Length>32||relative.Contains('\\')||relative.Contains(':')||relative.StartsWith('/'))throw new InvalidDataException("Invalid asset path");
  // Each segment needs at least one character, so "a//b" fails. It must start with a letter, digit
  // or underscore, which rejects "." and "..". It may not end in a dot or be a Windows device name
  // such as "nul" or "COM1.txt", in any case.
  foreach(var part in relative.Split('/')) if(part.Length>255||!Regex.IsMatch(part,"^[A-Za-z0-9_][A-Za-z0-9_.-]*$")||part.EndsWith('.')||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)",RegexOptions.IgnoreCase))throw new InvalidDataException("Unsafe asset path");
 }
 /// <summary>
 /// Maps a pack path to its destination group and allows only .bundle, .json and .hash files. It
 /// throws for anything else, so calling it doubles as validation.
 /// </summary>
 private static string Group(string path){ValidateRelative(path);var p=path.Split('/');var e=Path.GetExtension(path).ToLowerInvariant();if(e is not ".bundle" and not ".json" and not ".hash")throw new InvalidDataException("Asset pack cannot contain executable or unrelated files");
  // "userdata/x.bundle" must have exactly two segments. Content paths need at least three, such as
  // "content/GalriBex.Maps/a.bundle", whose group is "content/GalriBex.Maps".
  if(p.Length==2&&p[0]=="userdata"&&e==".bundle")return "userdata";if(p.Length>=3&&p[0]=="content"&&Regex.IsMatch(p[1],"^GalriBex\\.[A-Za-z0-9_-]+$"))return p[0]+"/"+p[1];throw new InvalidDataException("Unsupported asset destination");}
 internal static AssetPackManifest Validate(string archive,string expectedHash,string modVersion,string handheldDigest){using var stream=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read);return Validate(stream,expectedHash,modVersion,handheldDigest);}
 /// <summary>
 /// Rewinds before and after hashing, so the caller can read the stream again from the start.
 /// </summary>
 private static string Hash(Stream stream){stream.Position=0;using var sha=SHA256.Create();var h=Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();stream.Position=0;return h;}
 /// <summary>
 /// Checks the archive against a manifest and the caller's mod version and digest, and returns the
 /// manifest only when every check passes. Nothing is extracted.
 /// </summary>
 internal static AssetPackManifest Validate(Stream archive,string expectedHash,string modVersion,string handheldDigest){
  // The whole-archive hash is checked before the ZIP is parsed.
  if(!IsHash(expectedHash)||archive.Length>MaxBytes||Hash(archive)!=expectedHash)throw new InvalidDataException("Asset pack checksum mismatch");
  // Between 2 and 257 entries allows the manifest plus 1 to 256 asset files. The stream is left
  // open for the caller.
  using var zip=new ZipArchive(archive,ZipArchiveMode.Read,true);if(zip.Entries.Count<2||zip.Entries.Count>257)throw new InvalidDataException("Invalid asset count");
  var manifestEntry=zip.GetEntry("assets.json");if(manifestEntry is null||manifestEntry.Length>131072)throw new InvalidDataException("Missing asset manifest");
  // The upper 16 bits of ZIP external attributes carry a Unix mode. Its file-type bits must be
  // unset or mark a regular file, and the DOS reparse-point flag 0x400 must be clear.
  var mode=(manifestEntry.ExternalAttributes>>16)&0xf000;if(mode!=0&&mode!=0x8000||(manifestEntry.ExternalAttributes&0x400)!=0)throw new InvalidDataException("Linked asset manifest");
  AssetPackManifest? m;using(var manifestStream=manifestEntry.Open())m=JsonSerializer.Deserialize<AssetPackManifest>(manifestStream,Json);
  // For example, modVersion "1.2" against MinimumModVersion "1.3" fails. The manifest's digest
  // must also equal the caller's digest exactly.
  if(m is null||m.Schema!=1||!Version.TryParse(m.Version,out _)||!Version.TryParse(m.MinimumModVersion,out var minimum)||!Version.TryParse(modVersion,out var current)||current<minimum||m.HandheldDigest!=handheldDigest||!IsHash(handheldDigest)||m.Files is null||m.Files.Count==0)throw new InvalidDataException("Asset pack requires matching GalriBex code; update the mod first");
  // Seeding the set with "assets.json" lets the final entry comparison count the manifest as
  // expected.
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"assets.json"};long total=0;
  // Record paths must be unique case-insensitively. The total of declared sizes is checked against
  // MaxBytes after each record.
  foreach(var record in m.Files){Group(record.Path);if(!names.Add(record.Path)||record.Size<=0||record.Size>MaxBytes||!IsHash(record.Sha256))throw new InvalidDataException("Invalid asset record");total=checked(total+record.Size);if(total>MaxBytes)throw new InvalidDataException("Unpacked assets exceed size limit");
   // Applies the same link checks as for the manifest, and requires the header's uncompressed
   // length to equal the declared size.
   var entry=zip.GetEntry(record.Path);var mode2=entry is null?0:(entry.ExternalAttributes>>16)&0xf000;if(entry is null||entry.Length!=record.Size||(mode2!=0&&mode2!=0x8000)||(entry.ExternalAttributes&0x400)!=0)throw new InvalidDataException("Missing, linked or truncated asset");
   using var input=entry.Open();using var sha=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[64*1024];long read=0;int n;
   // The byte count is tracked while reading, so a stream that expands past the declared size
   // stops as soon as it does rather than being read to the end.
   while((n=input.Read(buffer,0,buffer.Length))>0){read+=n;if(read>record.Size)throw new InvalidDataException("Expanded asset exceeds declared size");sha.AppendData(buffer,0,n);}
   if(read!=record.Size||Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant()!=record.Sha256)throw new InvalidDataException("Asset file checksum mismatch");
  }
  // Every ZIP entry must be the manifest or a declared record, with no case-insensitive
  // duplicates. Directory entries therefore fail too.
  if(names.Count!=zip.Entries.Count||zip.Entries.Any(e=>!names.Contains(e.FullName))||zip.Entries.Select(e=>e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=zip.Entries.Count)throw new InvalidDataException("Unexpected or duplicate ZIP entries");
  // Rejects a path that is also used as a folder. For example, "content/GalriBex.Maps/a.bundle"
  // conflicts with "content/GalriBex.Maps/a.bundle/b.bundle".
  if(names.Any(name=>names.Any(other=>other.StartsWith(name+"/",StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("Archive file/directory paths conflict");
  var data=m.Files.Where(f=>f.Path.StartsWith("content/GalriBex.HandheldFlags/",StringComparison.Ordinal)).Select(f=>f.Path["content/GalriBex.HandheldFlags/".Length..]+":"+f.Sha256).ToArray();
  // The digest covers only HandheldFlags files, as "relative:sha256" lines joined by "\n" in
  // manifest order and hashed to lowercase hex. For example,
  // "content/GalriBex.HandheldFlags/a.bundle" contributes "a.bundle:<hash>". Reordering records
  // changes the digest.
  if(!names.Contains("userdata/galribex_flagpole.bundle")||data.Length==0||Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\n",data)))).ToLowerInvariant()!=handheldDigest)throw new InvalidDataException("Pack does not contain the required matching assets");return m;
 }
 /// <summary>
 /// For example, group "userdata" and suffix ".galribex-&lt;32 hex&gt;" give
 /// "Assets.galribex-&lt;32 hex&gt;.new". The backup name adds ".old".
 /// </summary>
 static string StageName(Locations at,AssetSwap swap,string suffix)=>at.Name(swap.Group)+suffix+".new";
 /// <summary>
 /// The journal is always replaced through AtomicWrite.
 /// </summary>
 static void WriteJournal(Locations at,AssetInstallJournal journal)=>at.Fs.AtomicWrite(at.Journal,"install-journal.json",JsonSerializer.SerializeToUtf8Bytes(journal,Json));
 /// <summary>
 /// Replays any journal first, then removes leftover staging directories from both staging roots.
 /// </summary>
 internal static void Recover(string userData,string contentMods){using var at=new Locations(userData,contentMods);RecoverJournal(at);CleanOrphans(at,at.UserStage);CleanOrphans(at,at.ContentStage);}
 /// <summary>
 /// The pattern ends at ".new", so ".new.old" backups are never removed here.
 /// </summary>
 static void CleanOrphans(Locations at,AssetFileSystem.Node root){foreach(var directory in Directory.EnumerateDirectories(root.Path)){var name=Path.GetFileName(directory);if(Regex.IsMatch(name,"^(Assets|GalriBex\\.[A-Za-z0-9_-]+)\\.galribex-[a-f0-9]{32}\\.new$")){var node=at.Fs.ExistingDirectory(root,name,true);if(node is not null)at.Fs.DeleteTree(node);}}}
 /// <summary>
 /// Each group is passed to Name, which throws for any group other than "userdata" or
 /// "content/GalriBex.&lt;name&gt;".
 /// </summary>
 static void RecoverJournal(Locations at){if(!at.Fs.Exists(at.Journal,"install-journal.json"))return;var journal=JsonSerializer.Deserialize<AssetInstallJournal>(at.Fs.Read(at.Journal,"install-journal.json",1048576),Json);if(journal is null||!Regex.IsMatch(journal.Suffix??"","^\\.galribex-[a-f0-9]{32}$")||journal.Groups is null||journal.Groups.Count==0||journal.Groups.Count>256||journal.Groups.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=journal.Groups.Count)throw new InvalidDataException("Asset install journal is invalid");foreach(var group in journal.Groups)at.Name(group);
  // Schema 1 had no exact swap/identity list. Adopt only current exact staged/original identities;
  // legacy or relocated roots remain untouched for local recovery review.
  if(journal.Swaps is {Count:0}){journal.UserRoot=at.User.Path;journal.ContentRoot=at.Content.Path;journal.Schema=2;foreach(var group in journal.Groups){var destination=at.Destination(group,true);var swap=new AssetSwap{Group=group,Target=destination is null?at.Name(group):Relative(at.Root(group),destination)};var staged=StageName(at,swap,journal.Suffix);var stagedNode=at.Fs.ExistingDirectory(at.Staging(group),staged,true);var backupNode=at.Fs.ExistingDirectory(at.Staging(group),staged+".old",true);if(stagedNode is not null)at.Fs.InspectTree(at.Staging(group),stagedNode);if(backupNode is not null)at.Fs.InspectTree(at.Staging(group),backupNode);swap.OriginalId=backupNode?.Identity??destination?.Identity??"";swap.StagedId=stagedNode?.Identity??destination?.Identity??"";journal.Swaps.Add(swap);}WriteJournal(at,journal);}
  // After migration, the journal must be schema 2 with one swap per group in the same order. Its
  // recorded roots must equal the current ones, so a journal from moved roots is not replayed.
  if(journal.Schema!=2||journal.Swaps is null||journal.Swaps.Count!=journal.Groups.Count||journal.UserRoot!=at.User.Path||journal.ContentRoot!=at.Content.Path||!journal.Swaps.Select(s=>s.Group).SequenceEqual(journal.Groups))throw new AssetDestinationException("Legacy or relocated install journal needs local recovery review; backups preserved",at.User.Path,"install-journal.json",at.Journal.Path,"none");
  // The Committed flag decides whether Finish keeps the new directories or rolls back.
  Finish(at,journal,journal.Committed);}
 /// <summary>
 /// Swaps are handled in reverse order of activation. Every directory is checked against the
 /// identity recorded in the journal before it is deleted or renamed, and any mismatch stops
 /// recovery with the journal kept.
 /// </summary>
 static void Finish(Locations at,AssetInstallJournal journal,bool committed){foreach(var swap in journal.Swaps.AsEnumerable().Reverse()){var root=at.Root(swap.Group);ValidateRelative(swap.Target);var destination=at.Fs.ExistingDirectory(root,swap.Target,true);var staged=StageName(at,swap,journal.Suffix);var staging=at.Staging(swap.Group);var backup=at.Fs.ExistingDirectory(staging,staged+".old",true);
   if(backup is not null&&backup.Identity!=swap.OriginalId)throw new AssetDestinationException("Backup identity changed; recovery stopped",root.Path,swap.Target,backup.Path,"none");
   // After commit, the live directory must be the staged one. Only then is the backup deleted.
   if(committed){if(destination is null||destination.Identity!=swap.StagedId)throw new AssetDestinationException("Active asset directory changed after commit",root.Path,swap.Target,swap.Target,"none");if(backup is not null)at.Fs.DeleteTree(backup);}
   else{
    // A backup, or an empty OriginalId, means this swap ran. The staged directory in place is
    // deleted, and the backup is renamed back into the target's parent. Otherwise the swap never
    // started, and the original must still be live.
    if(backup is not null||swap.OriginalId.Length==0){if(destination is not null){if(destination.Identity!=swap.StagedId)throw new AssetDestinationException("Destination identity changed; recovery stopped",root.Path,swap.Target,destination.Path,"none");at.Fs.DeleteTree(destination);}if(backup is not null){var slash=swap.Target.LastIndexOf('/');var parent=slash<0?root:at.Fs.Directory(root,swap.Target[..slash],false,false);at.Fs.Rename(backup,parent,swap.Target[(slash+1)..]);}}
    else if(destination is null||destination.Identity!=swap.OriginalId)throw new AssetDestinationException("Original asset directory is unavailable; backups preserved",root.Path,swap.Target,swap.Target,"none");
   }
   // Removes a staged directory that was never moved into place.
   var stagedNode=at.Fs.ExistingDirectory(staging,staged,true);if(stagedNode is not null){if(stagedNode.Identity!=swap.StagedId)throw new AssetDestinationException("Staged directory identity changed",root.Path,swap.Target,stagedNode.Path,"none");at.Fs.DeleteTree(stagedNode);}
  }
  // The journal is deleted only after every swap has been settled, so a failure part-way leaves it
  // for the next recovery.
  at.Fs.DeleteFile(at.Journal,"install-journal.json");
 }
 internal static bool Matches(AssetPackManifest manifest,string userData,string contentMods)=>Matches(manifest,userData,contentMods,out _);
 internal static bool Matches(AssetPackManifest manifest,string userData,string contentMods,out string mismatch){using var at=new Locations(userData,contentMods);return Matches(manifest,at,out mismatch);}
 /// <summary>
 /// Checks a manifest used as a receipt against the installed files. It returns false with a
 /// message instead of throwing. When retain is given, each verified file stays open and is handed
 /// to the caller, who must dispose it.
 /// </summary>
 static bool Matches(AssetPackManifest manifest,Locations at,out string mismatch,List<FileStream>? retain=null){mismatch="";
  if(manifest is null||manifest.Schema!=1||manifest.Files is null||manifest.Files.Count==0){mismatch="Invalid or empty asset receipt";return false;}
  if(manifest.Files.Count>256||manifest.Files.Any(f=>f is null||string.IsNullOrEmpty(f.Path)||f.Size<=0||f.Size>MaxBytes||!IsHash(f.Sha256))){mismatch="Invalid asset receipt records";return false;}
  try{foreach(var record in manifest.Files)Group(record.Path);}catch(InvalidDataException){mismatch="Unsafe asset receipt path";return false;}
  // Rebuilds the HandheldFlags digest in the same form as Validate, so a receipt whose records
  // were edited or reordered fails.
  var data=string.Join("\n",manifest.Files.Where(f=>f.Path.StartsWith("content/GalriBex.HandheldFlags/",StringComparison.Ordinal)).Select(f=>f.Path["content/GalriBex.HandheldFlags/".Length..]+":"+f.Sha256));
  if(!IsHash(manifest.HandheldDigest)||Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(data))).ToLowerInvariant()!=manifest.HandheldDigest||!manifest.Files.Any(f=>f.Path=="userdata/galribex_flagpole.bundle")){mismatch="Incomplete or incompatible asset receipt";return false;}
  // Each file is opened relative to its root and must match in size and hash. "full" is built only
  // for the message. A missing file or folder reports as missing rather than throwing.
  foreach(var record in manifest.Files){var group=Group(record.Path);var node=at.Destination(group);if(node is null){mismatch="Missing file: "+record.Path;return false;}try{FileStream? file=at.Fs.File(at.Root(group),Relative(at.Root(group),node)+"/"+record.Path[(group.Length+1)..],false);try{var full=Path.Combine(node.Path,record.Path[(group.Length+1)..].Replace('/','\\'));if(file.Length!=record.Size){mismatch="File size differs: "+full;return false;}if(Hash(file)!=record.Sha256){mismatch="File checksum differs: "+full;return false;}if(retain is not null){retain.Add(file);file=null;}}finally{file?.Dispose();}}catch(FileNotFoundException){mismatch="Missing file: "+record.Path;return false;}catch(DirectoryNotFoundException){mismatch="Missing file: "+record.Path;return false;}}
  return true;
 }
 /// <summary>
 /// Runs InspectTree on each existing destination of the manifest's groups. A group with no
 /// directory is skipped.
 /// </summary>
 internal static void CheckDestinations(AssetPackManifest manifest,string userData,string contentMods){using var at=new Locations(userData,contentMods);foreach(var group in manifest.Files.Select(f=>Group(f.Path)).Distinct()){var node=at.Destination(group);if(node is not null)at.Fs.InspectTree(at.Root(group),node);}}
 static string Relative(AssetFileSystem.Node root,AssetFileSystem.Node node)=>Path.GetRelativePath(root.Path,node.Path).Replace('\\','/');
 internal static AssetPackManifest Install(string archive,string hash,string modVersion,string digest,string userData,string contentMods){using var stream=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read);return Install(stream,hash,modVersion,digest,userData,contentMods);}
 internal static AssetPackManifest Install(Stream archive,string hash,string modVersion,string digest,string userData,string contentMods){
  // A pending journal is settled before validation. A pack that already matches the installed
  // files is returned without changes.
  using var at=new Locations(userData,contentMods);RecoverJournal(at);var manifest=Validate(archive,hash,modVersion,digest);
  if(Matches(manifest,at,out _))return manifest;
  var groups=manifest.Files.Select(f=>Group(f.Path)).Distinct().ToArray();
  // The 32-hex Guid suffix makes this run's staging names unique, and it matches the pattern
  // CleanOrphans removes.
  var journal=new AssetInstallJournal{Groups=groups.ToList(),UserRoot=at.User.Path,ContentRoot=at.Content.Path,Suffix=".galribex-"+Guid.NewGuid().ToString("N")};
  // installSucceeded marks the end of staging, and committed marks the written commit. Together
  // they decide whether a failure deletes staging or rolls back swaps.
  var installSucceeded=false;var committed=false;var stagedNodes=new List<AssetFileSystem.Node>();var handles=new List<FileStream>();
  try{
   archive.Position=0;using var zip=new ZipArchive(archive,ZipArchiveMode.Read,true);
   foreach(var group in groups){
    var target=at.Root(group);var destination=at.Destination(group,true);if(destination is not null)at.Fs.InspectTree(target,destination);var relative=destination is null?at.Name(group):Relative(target,destination);ValidateRelative(relative);var candidate=target.Path+"\\"+relative.Replace('/','\\');
    // The destination may neither contain nor lie inside either staging root or the user root's
    // AssetDownloads folder.
    if(AssetFileSystem.Within(at.UserStage.Path,candidate)||AssetFileSystem.Within(candidate,at.UserStage.Path)||AssetFileSystem.Within(at.ContentStage.Path,candidate)||AssetFileSystem.Within(candidate,at.ContentStage.Path)||AssetFileSystem.Within(at.User.Path+"\\AssetDownloads",candidate)||AssetFileSystem.Within(candidate,at.User.Path+"\\AssetDownloads"))throw new AssetDestinationException("Asset destination overlaps installer state",target.Path,relative,candidate,"none");
    // Two groups may not claim nested or equal directories.
    foreach(var prior in journal.Swaps){var occupied=at.Root(prior.Group).Path+"\\"+prior.Target.Replace('/','\\');if(AssetFileSystem.Within(occupied,candidate)||AssetFileSystem.Within(candidate,occupied))throw new AssetDestinationException("Asset destinations overlap",target.Path,relative,relative,"none");}
    // OriginalId is "" when no destination exists, which Finish reads as "no backup expected".
    // Swaps are added in group order, as RecoverJournal requires.
    var swap=new AssetSwap{Group=group,Target=relative,OriginalId=destination?.Identity??""};var staged=at.Fs.NewDirectory(at.Staging(group),StageName(at,swap,journal.Suffix));stagedNodes.Add(staged);swap.StagedId=staged.Identity;journal.Swaps.Add(swap);
    // Each file is flushed to disk, reopened and verified. The verify handle stays open until
    // staging ends.
    foreach(var record in manifest.Files.Where(f=>Group(f.Path)==group)){TestPoint?.Invoke("before-write:"+group);using(var output=at.Fs.File(staged,record.Path[(group.Length+1)..],true)){using var entry=zip.GetEntry(record.Path)!.Open();entry.CopyTo(output);output.Flush(true);}var verify=at.Fs.File(staged,record.Path[(group.Length+1)..],false);handles.Add(verify);if(verify.Length!=record.Size||Hash(verify)!=record.Sha256)throw new InvalidDataException("Staged asset verification failed: "+record.Path);}
   }
   // The journal exists before any swap, so a crash from here on can be recovered. Handles are
   // closed because the next step renames the directories holding them.
   WriteJournal(at,journal);installSucceeded=true;foreach(var handle in handles)handle.Dispose();handles.Clear();
   foreach(var swap in journal.Swaps){TestPoint?.Invoke("before-swap:"+swap.Group);var root=at.Root(swap.Group);var destination=at.Fs.ExistingDirectory(root,swap.Target,true);var staging=at.Staging(swap.Group);var staged=StageName(at,swap,journal.Suffix);var input=at.Fs.Directory(staging,staged,false,true);
    // The old directory is moved aside as ".old" only if it still has the identity seen during
    // staging.
    if(destination is not null){if(destination.Identity!=swap.OriginalId)throw new AssetDestinationException("Destination changed before activation",root.Path,swap.Target,destination.Path,"none");at.Fs.Rename(destination,staging,staged+".old");}
    var slash=swap.Target.LastIndexOf('/');var parent=slash<0?root:at.Fs.Directory(root,swap.Target[..slash],false,false);at.Fs.Rename(input,parent,swap.Target[(slash+1)..]);TestPoint?.Invoke("after-swap:"+swap.Group);
   }
   // Passing handles keeps the verified live files open until the commit is written.
   if(!Matches(manifest,at,out var final,handles))throw new InvalidDataException("Active asset verification failed: "+final);
   journal.Committed=true;WriteJournal(at,journal);committed=true;TestPoint?.Invoke("committed");
  }catch(Exception e){foreach(var handle in handles)handle.Dispose();handles.Clear();if(installSucceeded&&!committed)try{Finish(at,journal,false);}catch(Exception recoveryFailure){throw new AggregateException("Asset installation and recovery failed; journal retained",e,recoveryFailure);}throw;}
  finally{foreach(var handle in handles)handle.Dispose();if(!installSucceeded)foreach(var node in stagedNodes)try{at.Fs.DeleteTree(node);}catch{}}
  // Committed cleanup failures are only reported. The journal remains, and the next RecoverJournal
  // finishes the cleanup.
  try{Finish(at,journal,true);}catch(IOException ex){Diagnostic?.Invoke("Committed asset cleanup deferred: "+ex.Message);}catch(UnauthorizedAccessException ex){Diagnostic?.Invoke("Committed asset cleanup deferred: "+ex.Message);}
  return manifest;
 }
 /// <summary>
 /// Resolves the two roots and their staging directories for a single operation, and holds a lease
 /// on the user staging directory until it is disposed.
 /// </summary>
 sealed class Locations:IDisposable{internal readonly AssetFileSystem Fs=new();internal AssetFileSystem.Node User,Content,Journal,UserStage,ContentStage;FileStream? _lease;
  /// <summary>
  /// Diagnostic is copied into the file system here, so changing it later does not affect a
  /// Locations that already exists.
  /// </summary>
  internal Locations(string userData,string contentMods){try{Fs.Diagnostic=Diagnostic;User=Fs.Root(userData,true);Content=Fs.Root(contentMods,true);Journal=Fs.Directory(User,"GalriBexAssetStaging",true,false);_lease=Fs.Lease(Journal);UserStage=Journal;
   // Content staging is created beside the content root, in its parent. On any failure the lease
   // and file system are released before rethrowing.
   var parent=Fs.Root(Path.GetDirectoryName(Content.Path)!,false);ContentStage=Fs.Directory(parent,"GalriBexAssetStaging",true,false);if(AssetFileSystem.Within(Content.Path,ContentStage.Path)||AssetFileSystem.Within(User.Path,Content.Path)||AssetFileSystem.Within(Content.Path,User.Path))throw new AssetDestinationException("Installation roots overlap",User.Path,Content.Path,ContentStage.Path,"none");}catch{_lease?.Dispose();Fs.Dispose();throw;}}
  internal AssetFileSystem.Node Root(string group)=>group=="userdata"?User:Content;
  internal AssetFileSystem.Node Staging(string group)=>group=="userdata"?UserStage:ContentStage;
  /// <summary>
  /// "userdata" maps to "Assets". "content/GalriBex.Maps" maps to "GalriBex.Maps", because [8..]
  /// drops "content/". Any other group throws, which validates journal contents.
  /// </summary>
  internal string Name(string group)=>group=="userdata"?"Assets":Regex.IsMatch(group??"","^content/GalriBex\\.[A-Za-z0-9_-]+$")?group![8..]:throw new InvalidDataException("Invalid journal asset group");
  /// <summary>
  /// A group's live directory is Name(group) directly under its root. It returns null when that
  /// directory does not exist.
  /// </summary>
  internal AssetFileSystem.Node? Destination(string group,bool movable=false)=>Fs.ExistingDirectory(Root(group),Name(group),movable);
  public void Dispose(){_lease?.Dispose();Fs.Dispose();}}
 /// <summary>
 /// Optional hooks: TestPoint is called at named stages of Install, and Diagnostic receives
 /// deferred-cleanup messages.
 /// </summary>
 internal static Action<string>? TestPoint,Diagnostic;
}
