/*
 * Stores CPU and GPU temperature thresholds plus an optional disk free-space band in a JSON file
 * named after the metrics database path. The constructor reads the file once. A missing file or
 * directory yields the defaults, while a file that is too small, too large, invalid or unreadable
 * leaves Current null. SaveAsync validates, serializes writers through a one-slot semaphore,
 * writes a uniquely named temp file with write-through, moves it over the target and only then
 * publishes the value with a volatile write.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed record HostTemperatureBand(double WarningC, double CriticalC);
public sealed record HostDiskSpaceBand(bool Enabled, double WarningFreePercent, double CriticalFreePercent){
 public static HostDiskSpaceBand Default => new(false,10,5);
 /// <summary>
 /// Null passes, so an absent disk band is valid. Otherwise warning must not exceed 100, critical
 /// must not be below 0, and critical must be strictly below warning because free space falls
 /// toward critical: defaults 10/5 pass, 5/10 fail.
 /// </summary>
 public static bool Valid(HostDiskSpaceBand? value)=>value is null||double.IsFinite(value.WarningFreePercent)&&double.IsFinite(value.CriticalFreePercent)&&value.CriticalFreePercent>=0&&value.WarningFreePercent<=100&&value.CriticalFreePercent<value.WarningFreePercent;
}
public sealed record HostTemperatureLimits(HostTemperatureBand Cpu,HostTemperatureBand Gpu){public static HostTemperatureLimits Default=>new(new(80,90),new(75,85)){Disk=HostDiskSpaceBand.Default};
 public HostDiskSpaceBand? Disk{get;init;}
 public static bool Valid(HostTemperatureLimits? value)=>value is not null&&Band(value.Cpu)&&Band(value.Gpu)&&HostDiskSpaceBand.Valid(value.Disk);
 /// <summary>
 /// NaN or infinity fails. Warning must be at least 20, critical at most 120, and warning strictly
 /// below critical: (80,90) passes, while (90,90) and (15,90) fail.
 /// </summary>
 static bool Band(HostTemperatureBand band)=>band is not null&&double.IsFinite(band.WarningC)&&double.IsFinite(band.CriticalC)&&band.WarningC>=20&&band.CriticalC<=120&&band.WarningC<band.CriticalC;}

public sealed class HostTemperatureSettings
{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 readonly SemaphoreSlim _writes=new(1,1);readonly string _path;HostTemperatureLimits? _current;
 public HostTemperatureLimits Current=>Volatile.Read(ref _current)!;
 public HostTemperatureSettings(HostMetricsStore store):this(store.DatabasePath+".temperature.json"){}
 /// <summary>
 /// Files under 2 or over 4096 bytes are skipped before parsing. A valid record without Disk gets
 /// the disabled default band.
 /// </summary>
 public HostTemperatureSettings(string path){_path=Path.GetFullPath(path);try{using var file=File.OpenRead(_path);var length=file.Length;if(length<2||length>4096)return;var value=JsonSerializer.Deserialize<HostTemperatureLimits>(file,Json);if(HostTemperatureLimits.Valid(value))_current=value! with{Disk=value!.Disk??HostDiskSpaceBand.Default};}catch(FileNotFoundException){_current=HostTemperatureLimits.Default;}catch(DirectoryNotFoundException){_current=HostTemperatureLimits.Default;}catch{}}
 /// <summary>
 /// A null Disk on the input falls back to the current band, then the default, so saving only
 /// temperatures keeps an existing disk band. The inner finally deletes the temp file when the move
 /// did not happen.
 /// </summary>
 public async Task<HostTemperatureLimits> SaveAsync(HostTemperatureLimits value,CancellationToken token=default){if(!HostTemperatureLimits.Valid(value))throw new ArgumentException("invalid_temperature_limits");await _writes.WaitAsync(token);try{value=value with{Disk=value.Disk??Current?.Disk??HostDiskSpaceBand.Default};Directory.CreateDirectory(Path.GetDirectoryName(_path)!);var temporary=_path+"."+Guid.NewGuid().ToString("N")+".tmp";try{await using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){await JsonSerializer.SerializeAsync(file,value,Json,token);file.Flush(true);}token.ThrowIfCancellationRequested();File.Move(temporary,_path,true);Volatile.Write(ref _current,value);return value;}finally{try{File.Delete(temporary);}catch{}}}finally{_writes.Release();}}
}
