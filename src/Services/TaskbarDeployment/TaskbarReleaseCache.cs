/*
 * Resolves the taskbar release archive to deploy. An enabled local lab override, read from an
 * options file and an archive in the base directory, takes precedence. Otherwise the code reads a
 * version manifest from a fixed HTTPS host and downloads the zip into a cache directory of
 * hash-named files. Every archive passes a hash check and layout validation before it is returned.
 * The result is a TaskbarRelease that carries up to two trusted runtime hashes: the current one
 * and the one before it. GetAsync serializes access to the shared cache and lab fields through a
 * semaphore and reuses a remote result for five minutes.
 */
using System.Text.Json.Nodes; using System.Security.Cryptography;
using System.Text; using System.Text.RegularExpressions;
using System.Net;
namespace GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;
/// <summary>
/// The client neither follows redirects nor decompresses responses, so the bytes that are hashed
/// are exactly what the fixed host sent. The lab runtime pair keeps the runtime that was just
/// replaced trusted for one more generation.
/// </summary>
public sealed class TaskbarReleaseCache{public const string MinimumVersion="0.6.2";public const string LabOptionsFileName="taskbar-deployment-lab.local.json";public const string LabArchiveFileName="taskbar-deployment-lab-release.zip";private readonly SemaphoreSlim gate=new(1,1);private string baseDirectory;private DateTimeOffset cachedUntil;private TaskbarRelease cached;static readonly HttpClient Http=new(new SocketsHttpHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None}){Timeout=TimeSpan.FromSeconds(70)};private TaskbarRelease localLab;private TaskbarRuntimeHash currentVerifiedLabRuntime,previousVerifiedLabRuntime;
/// <summary>
/// Gives the lab version when the last GetAsync found an enabled lab, otherwise the cached remote
/// version, or null when neither is set.
/// </summary>
public TaskbarReleaseCache(string directory){baseDirectory=directory;} public string DesiredVersion=>localLab?.Version??cached?.Version;
/// <summary>
/// The regex demands exactly three numeric parts, and \z rejects a trailing newline. For example,
/// "0.6.10" passes, while "0.6.1" and "1.0" fail.
/// </summary>
public static bool IsCompatibleVersion(string value){return value!=null&&Regex.IsMatch(value,@"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z")&&Version.TryParse(value,out var parsed)&&parsed>=new Version(MinimumVersion);}
/// <summary>
/// Any failure throws InvalidDataException. The URL must be plain HTTPS on the fixed host and
/// default port, with no user info, query, fragment or percent-encoding, and its path must be
/// /global/taskbar/&lt;name&gt;.zip. The digest is returned in lowercase so it can name the cache
/// file.
/// </summary>
public static(string Version,string Sha256,Uri ZipUrl)ValidateManifest(JsonObject value){string version=value["version"]?.GetValue<string>(),digest=value["sha256"]?.GetValue<string>(),zip=value["zipUrl"]?.GetValue<string>();if(!IsCompatibleVersion(version)||digest==null||!Regex.IsMatch(digest,@"^[a-fA-F0-9]{64}\z")||!Uri.TryCreate(zip,UriKind.Absolute,out Uri url)||url.Scheme!="https"||url.Host!="taskbar-releases.example"||!url.IsDefaultPort||url.UserInfo.Length!=0||url.Query.Length!=0||url.Fragment.Length!=0||zip.Contains('%')||!Regex.IsMatch(url.AbsolutePath,@"^/global/taskbar/[A-Za-z0-9._-]+\.zip\z"))throw new InvalidDataException("Invalid first-party taskbar release.");return(version,digest.ToLowerInvariant(),url);}
/// <summary>
/// An enabled lab release returns at once, with its runtime rotated into the current/previous pair.
/// Otherwise a live cache entry whose file still exists is reused. Failing that, the manifest is
/// capped at 16 KiB and the archive at 150 MiB, it is written to a CreateNew temporary file, and it
/// is moved into place only after the hash and layout checks. The newest other hash-named zip,
/// rechecked against its own name, supplies the second trusted runtime. All other hash-named zips
/// are deleted.
/// </summary>
public async Task<TaskbarRelease>GetAsync(CancellationToken token){await gate.WaitAsync(token);try{localLab=null;localLab=await ReadLocalLabReleaseAsync(token);if(localLab!=null){var runtime=localLab.TrustedRuntimes.Single();if(currentVerifiedLabRuntime!=runtime){previousVerifiedLabRuntime=currentVerifiedLabRuntime;currentVerifiedLabRuntime=runtime;}localLab=localLab with{TrustedRuntimes=previousVerifiedLabRuntime==null?[runtime]:new[]{runtime,previousVerifiedLabRuntime}.Distinct().Take(2).ToArray()};return localLab;}if(cached!=null&&cachedUntil>DateTimeOffset.UtcNow&&File.Exists(cached.ArchivePath))return cached;using var request=CancellationTokenSource.CreateLinkedTokenSource(token);request.CancelAfter(TimeSpan.FromSeconds(80));using var manifestResponse=await Http.GetAsync("https://taskbar-releases.example/global/taskbar/version.json",HttpCompletionOption.ResponseHeadersRead,request.Token);manifestResponse.EnsureSuccessStatusCode();var manifestStream=await manifestResponse.Content.ReadAsStreamAsync(request.Token);byte[] content=await ReadBoundedAsync(manifestStream,16384,request.Token);var manifest=ValidateManifest(JsonNode.Parse(content)!.AsObject());string root=Path.Combine(baseDirectory,"taskbar-release-cache");Directory.CreateDirectory(root);string path=Path.Combine(root,manifest.Sha256+".zip");if(!await ValidHashAsync(path,manifest.Sha256,request.Token)){string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var response=await Http.GetAsync(manifest.ZipUrl,HttpCompletionOption.ResponseHeadersRead,request.Token)){response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>157286400)throw new InvalidDataException("Taskbar archive is too large.");await using var input=await response.Content.ReadAsStreamAsync(request.Token);await using var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true);byte[] buffer=new byte[65536];long size=0;int count;while((count=await input.ReadAsync(buffer,request.Token))>0){size+=count;if(size>157286400)throw new InvalidDataException("Taskbar archive is too large.");await output.WriteAsync(buffer.AsMemory(0,count),request.Token);}}if(!await ValidHashAsync(temporary,manifest.Sha256,request.Token))throw new InvalidDataException("Taskbar archive hash mismatch.");ValidateArchive(temporary);File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}else ValidateArchive(path);var trusted=new List<TaskbarRuntimeHash>{RuntimeHash(path)};string previous=Directory.EnumerateFiles(root,"*.zip").Where(file=>file!=path&&Regex.IsMatch(Path.GetFileName(file),@"^[a-f0-9]{64}\.zip\z")).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();if(previous!=null&&await ValidHashAsync(previous,Path.GetFileNameWithoutExtension(previous),request.Token)){ValidateArchive(previous);trusted.Add(RuntimeHash(previous));}cached=new(manifest.Version,manifest.Sha256,path,trusted.Distinct().Take(2).ToArray(),null,null);cachedUntil=DateTimeOffset.UtcNow.AddMinutes(5);foreach(string file in Directory.EnumerateFiles(root,"*.zip"))if(file!=path&&file!=previous&&Regex.IsMatch(Path.GetFileName(file),@"^[a-f0-9]{64}\.zip\z"))File.Delete(file);return cached;}finally{gate.Release();}}
/// <summary>
/// Fingerprint is the lowercase SHA-256 of the raw options file, so any edit to the file changes
/// it.
/// </summary>
sealed record LabOptions(string ReleaseVersion,string Sha256,int[]HostIds,string Fingerprint);
/// <summary>
/// Returns null when the file is absent. A reparse point is rejected so that a link cannot redirect
/// the read. Size must be 2 to 2048 bytes. The extra ReadByte detects a file that grew after its
/// length was taken.
/// </summary>
LabOptions ReadLabOptions(){string path=Path.Combine(baseDirectory,LabOptionsFileName);if(!File.Exists(path))return null;if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Linked local taskbar lab options are forbidden.");FileStream stream=File.OpenRead(path);byte[]bytes;using(stream){long size=stream.Length;if(size<2||size>2048)throw new InvalidDataException("Invalid local taskbar lab options.");bytes=new byte[(int)stream.Length];stream.ReadExactly(bytes);if(stream.ReadByte()!=-1)throw new InvalidDataException("Local taskbar lab options changed length.");}
// Only the five known keys are allowed, with two to five of them present. "version" must be 1 and
// "enabled" must exist.
var root=JsonNode.Parse(bytes)!.AsObject();if(root.Count<2||root.Count>5||root.Any(pair=>!new[]{"version","enabled","hostIds","releaseVersion","sha256"}.Contains(pair.Key))||root["version"]?.GetValue<int>()!=1||root["enabled"]==null)throw new InvalidDataException("Invalid local taskbar lab options.");
// A disabled file returns null before any other key is checked. An enabled one needs all five
// keys, because a count below five leaves array null and throws. Host ids must be 1 to 8 distinct
// positive integers. The lab digest must already be lowercase.
if(!root["enabled"].GetValue<bool>())return null;var array=root.Count==5?root["hostIds"] as JsonArray:null;if(array==null||array.Count<1||array.Count>8)throw new InvalidDataException("Invalid local taskbar lab hosts.");int[]ids=array.Select(id=>id.GetValue<int>()).ToArray();if(ids.Any(id=>id<=0)||ids.Distinct().Count()!=ids.Length)throw new InvalidDataException("Invalid local taskbar lab hosts.");string release=root["releaseVersion"]?.GetValue<string>();string digest=root["sha256"]?.GetValue<string>();if(!IsCompatibleVersion(release)||digest==null||!Regex.IsMatch(digest,@"^[a-f0-9]{64}\z"))throw new InvalidDataException("Invalid local taskbar lab release.");
// Host ids are sorted ascending.
return new(release,digest,ids.Order().ToArray(),Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());}
/// <summary>
/// A missing archive makes ValidHashAsync return false and so reports a hash mismatch. The returned
/// predicate rereads the options on each call. It approves a host only while the fingerprint is
/// unchanged and the id is listed, and any read error yields false.
/// </summary>
public async Task<TaskbarRelease>ReadLocalLabReleaseAsync(CancellationToken token){var options=ReadLabOptions();if(options==null)return null;string path=Path.Combine(baseDirectory,LabArchiveFileName);if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Linked local taskbar lab archives are forbidden.");if(!await ValidHashAsync(path,options.Sha256,token))throw new InvalidDataException("Local taskbar lab archive hash mismatch.");ValidateArchive(path);return new(options.ReleaseVersion,options.Sha256,path,[RuntimeHash(path)],options.HostIds,hostId=>{try{var current=ReadLabOptions();return current!=null&&current.Fingerprint==options.Fingerprint&&current.HostIds.Contains(hostId);}catch{return false;}});}
/// <summary>
/// Limits are 512 entries, 1024-character names, 256 MiB per entry and 400 MiB of declared total.
/// Names may not be absolute, contain backslashes, dot segments, control characters or colons, or
/// repeat when case is ignored. Six fixed files are required. The machine-local settings names are
/// matched against the whole entry name.
/// </summary>
public static void ValidateArchive(string path){using var zip=System.IO.Compression.ZipFile.OpenRead(path);long size=0;if(zip.Entries.Count>512)throw new InvalidDataException("Taskbar archive entry limit.");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in zip.Entries){string name=entry.FullName;if(name.Length>1024||name.StartsWith('/')||name.Contains('\\')||name.Split('/').Any(part=>part=="."||part=="..")||name.Any(c=>c<' '||c==127||c==':')||!names.Add(name)||entry.Length>268435456)throw new InvalidDataException("Invalid taskbar archive path.");size+=entry.Length;if(size>419430400)throw new InvalidDataException("Taskbar archive extraction limit.");}foreach(string required in new[]{"FenmeNo.Taskbar.Prototype.exe","tray-helper/FenmeNo.TrayBridge.exe","Install.ps1","Install.cmd","SHA256SUMS.txt","Restore.cmd"})if(!names.Contains(required))throw new InvalidDataException("Taskbar archive layout is unsupported.");if(names.Any(name=>new[]{"admin-password.txt","override-settings.json","config.json","default-settings.json","sync-settings.json"}.Contains(name,StringComparer.OrdinalIgnoreCase)))throw new InvalidDataException("Release contains machine-local settings.");}
/// <summary>
/// Hashes the two required executables, each of which must declare a length between 1 byte and 256
/// MiB, and returns lowercase hex.
/// </summary>
public static TaskbarRuntimeHash RuntimeHash(string path){using var zip=System.IO.Compression.ZipFile.OpenRead(path);static string Hash(System.IO.Compression.ZipArchive z,string name){var entry=z.GetEntry(name)??throw new InvalidDataException("Missing taskbar runtime.");long length=entry.Length;if(length<1||length>268435456)throw new InvalidDataException("Invalid taskbar runtime length.");using var stream=entry.Open();return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}return new(Hash(zip,"FenmeNo.Taskbar.Prototype.exe"),Hash(zip,"tray-helper/FenmeNo.TrayBridge.exe"));}
/// <summary>
/// Returns false instead of throwing for a missing file or a size outside 10 bytes to 150 MiB. The
/// digest comparison ignores case.
/// </summary>
static async Task<bool>ValidHashAsync(string path,string sha,CancellationToken token){if(!File.Exists(path))return false;await using var stream=File.OpenRead(path);long size=stream.Length;if(size<10||size>157286400)return false;byte[]hash=await SHA256.HashDataAsync(stream,token);return Convert.ToHexString(hash).Equals(sha,StringComparison.OrdinalIgnoreCase);}
/// <summary>
/// Disposes the stream it is given. With a maximum of 16384 and 4096-byte reads, a fifth full chunk
/// would reach 20480 and throw.
/// </summary>
static async Task<byte[]>ReadBoundedAsync(Stream stream,int maximum,CancellationToken token){await using(stream)using(var output=new MemoryStream()){byte[]buffer=new byte[4096];int count;while((count=await stream.ReadAsync(buffer,token))>0){if(output.Length+count>maximum)throw new InvalidDataException("Release manifest exceeds limit.");output.Write(buffer,0,count);}return output.ToArray();}}
}
