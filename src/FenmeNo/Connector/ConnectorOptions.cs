/*
 * Loads connector settings from a JSON file and decides whether they are acceptable. TryLoad reads
 * at most 64 KiB and parses to depth 16. It rejects names that repeat ignoring case (via
 * JsonRules), then deserializes with exact-case names and no unknown members. The result is kept
 * only if IsValid passes. On any failure or exception it returns false, and the out parameter
 * holds a fresh default instance. Snapshot builds a separate instance by serializing and
 * deserializing this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenmeNo.Connector;

public sealed class ConnectorOptions {
 public string GatewayUrl { get; set; } = "";
 public string ServerId { get; set; } = "";
 public string DeviceId { get; set; } = "";
 public string DeviceToken { get; set; } = "";
 public int[] BranchIds { get; set; } = Array.Empty<int>();
 public bool Enabled { get; set; }
 public bool AllowInsecureLoopbackGateway { get; set; }
 public string GizmoBaseUrl { get; set; } = "";
 public string OperatorUsername { get; set; } = "";
 public string OperatorPassword { get; set; } = "";
 public ReportOption[] Reports { get; set; } = Array.Empty<ReportOption>();
 public string GatewayCaCertificateFile { get; set; }
 public static bool TryLoad(string file, out ConnectorOptions options) {
  options = new ConnectorOptions();
  try {
   using var fs = File.OpenRead(file);
   // The early length check rejects oversized files at once; the loop below still counts bytes
   // actually read, in case the file grows while being read.
   if (fs.Length > 65536) return false;
   using var ms = new MemoryStream();
   var buf = new byte[4096];
   int n;
   while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
    if (ms.Length + n > 65536) return false;
    ms.Write(buf, 0, n);
   }
   var raw = ms.ToArray();
   using var doc = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 16 });
   // Repeated property names anywhere in the tree, including inside nested objects and arrays,
   // fail here before deserialization runs.
   if (!JsonRules.UniqueProperties(doc.RootElement)) return false;
   var parsed = JsonSerializer.Deserialize<ConnectorOptions>(raw, new JsonSerializerOptions {
    PropertyNameCaseInsensitive = false,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
   });
   if (parsed is null || !parsed.IsValid()) return false;
   options = parsed;
   return true;
  } catch { return false; }
 }
 /// <summary>
 /// Validate reports most problems as false, and any exception it throws is also turned into false.
 /// </summary>
 public bool IsValid() { try { return Validate(); } catch { return false; } }
 internal ConnectorOptions Snapshot() => JsonSerializer.Deserialize<ConnectorOptions>(
  JsonSerializer.SerializeToUtf8Bytes(this))!;
 bool Validate() {
  // A disabled configuration skips every check, so its other fields may hold anything.
  if (!Enabled) return true;
  if (!AsciiId(ServerId, false) || !AsciiId(DeviceId, true) || !SafeToken(DeviceToken)) return false;
  // BranchIds must have between 1 and 64 entries, all positive and distinct; an array like [3, 3]
  // fails.
  if (BranchIds is null || BranchIds.Length < 1 || BranchIds.Length > 64 || BranchIds.Any(x => x <= 0) ||
   BranchIds.Distinct().Count() != BranchIds.Length) return false;
  if (!Uri.TryCreate(GatewayUrl, UriKind.Absolute, out var gateway) || gateway.AbsolutePath != "/v1/connect") return false;
  if (!CleanUri(gateway)) return false;
  var loopback = AllowInsecureLoopbackGateway && gateway.Scheme == "ws" && LiteralLoopback(gateway);
  if (!loopback && !(gateway.Scheme == "wss")) return false;
  if (!Uri.TryCreate(GizmoBaseUrl, UriKind.Absolute, out var local) || !CleanUri(local) ||
    !LiteralLoopback(local) || local.AbsolutePath != "/" || !(local.Scheme == "http" || local.Scheme == "https")) return false;
  if (string.IsNullOrEmpty(OperatorUsername) || OperatorUsername.Length > 256 || OperatorUsername.Contains(':') ||
   OperatorUsername.Any(char.IsControl) || string.IsNullOrEmpty(OperatorPassword) || OperatorPassword.Length > 4096 ||
   OperatorPassword.Any(char.IsControl)) return false;
  if (Reports is null || Reports.Length > 64) return false;
  var seen = new HashSet<string>(StringComparer.Ordinal);
  foreach (var report in Reports) {
   // Only one report name is recognised, its branch must appear in BranchIds, and each name and
   // branch pair may occur once.
   if (report is null || report.Name != "reports.audience.host-count" ||
    !BranchIds.Contains(report.BranchId) || !seen.Add(report.Name + ':' + report.BranchId))
    return false;
   // Parameters must be an object whose keys are only "branchId", holding an Int32 equal to
   // BranchId. For example, {"branchId":3} with BranchId 3 passes, while {} fails.
   if (report.Parameters.ValueKind != JsonValueKind.Object
    || !JsonRules.UniqueProperties(report.Parameters)
    || !JsonRules.Keys(report.Parameters, "branchId")
    || !report.Parameters.TryGetProperty("branchId", out var branch)
    || branch.ValueKind != JsonValueKind.Number
    || !branch.TryGetInt32(out var id)
    || id != report.BranchId)
    return false;
  }
  if (GatewayCaCertificateFile is { Length: > 0 } && !File.Exists(GatewayCaCertificateFile)) return false;
  return true;
 }
 /// <summary>
 /// Brackets are trimmed so an IPv6 host such as [::1] parses as an address.
 /// </summary>
 public static bool LiteralLoopback(Uri uri) =>
  IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip);
 static bool CleanUri(Uri uri) => uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0;
 /// <summary>
 /// IDs are 1 to 64 ASCII characters. When firstAlphanumeric is true, the first character must be a
 /// letter or digit and dots are allowed, so "dev.01" is a valid DeviceId but not a valid ServerId.
 /// </summary>
 static bool AsciiId(string? s, bool firstAlphanumeric) {
  if (s is not { Length: >= 1 and <= 64 }) return false;
  return (!firstAlphanumeric || char.IsAsciiLetterOrDigit(s[0])) &&
   s.All(c => char.IsAsciiLetterOrDigit(c) || c == '.' && firstAlphanumeric || c == '-' || c == '_');
 }
 /// <summary>
 /// Tokens are 32 to 512 printable ASCII characters, excluding space.
 /// </summary>
 static bool SafeToken(string? s) => s is { Length: >= 32 and <= 512 } &&
  Encoding.UTF8.GetByteCount(s) >= 32 && s.All(c => c >= '!' && c <= '~');
}

public sealed class ReportOption {
 public string Name { get; set; } = "";
 public int BranchId { get; set; }
 public JsonElement Parameters { get; set; }
}
static class JsonRules {
 internal static bool UniqueProperties(JsonElement element) {
  if (element.ValueKind == JsonValueKind.Object) {
   // Names compare ignoring case, so "Name" and "name" in one object count as a repeat.
   var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach (var p in element.EnumerateObject())
    if (!names.Add(p.Name) || !UniqueProperties(p.Value)) return false;
  } else if (element.ValueKind == JsonValueKind.Array) {
   foreach (var item in element.EnumerateArray()) if (!UniqueProperties(item)) return false;
  }
  return true;
 }
 /// <summary>
 /// An empty object satisfies any allowed list.
 /// </summary>
 internal static bool Keys(JsonElement e, params string[] allowed) =>
  e.ValueKind == JsonValueKind.Object && e.EnumerateObject().All(p => allowed.Contains(p.Name, StringComparer.Ordinal));
 /// <summary>
 /// Objects are compared by member count and lookup by name, arrays element by element, and other
 /// values by raw text, so 1 and 1.0 are unequal.
 /// </summary>
 internal static bool Equal(JsonElement a, JsonElement b) {
  if (a.ValueKind != b.ValueKind) return false;
  return a.ValueKind switch {
   JsonValueKind.Object => a.EnumerateObject().Count() == b.EnumerateObject().Count() &&
    a.EnumerateObject().All(p => b.TryGetProperty(p.Name, out var o) && Equal(p.Value, o)),
   JsonValueKind.Array => a.GetArrayLength() == b.GetArrayLength() &&
    a.EnumerateArray().Zip(b.EnumerateArray()).All(p => Equal(p.First, p.Second)),
   _ => a.GetRawText() == b.GetRawText()
  };
 }
}
