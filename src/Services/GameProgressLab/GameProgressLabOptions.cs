/*
 * Turns a local JSON options file into an immutable options object. The object either lists hosts
 * and the spool files to watch for each host, or is disabled with a short reason code. Load checks
 * the file size and scans for repeated keys. It then deserializes into the private Settings
 * classes and validates hosts, games and paths before copying them into the public records.
 * AuthorizeTester later compares a caller's hex key with the optional stored one.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed record GameProgressSource(string Game, string Path);
public sealed record GameProgressHost(int HostId, IReadOnlyList<GameProgressSource> Files);

public sealed class GameProgressLabOptions
{
    public const string FileName = "fenmeno-game-progress-lab.local.json";
    public const int MaximumConfigBytes = 16 * 1024;
    public const int MaximumHosts = 8;
    public const int MaximumSourcesPerHost = 4;
    public const int PollSeconds = 15;

    public bool Enabled { get; }
    public string Reason { get; }
    public IReadOnlyList<GameProgressHost> Hosts { get; }
    /// <summary>
    /// Holds the 32 bytes decoded from a 64-hex-digit testerKey. It is null when the file has none,
    /// and then AuthorizeTester is always false.
    /// </summary>
    private readonly byte[]? _testerKey;

    private GameProgressLabOptions(bool enabled, string reason, IReadOnlyList<GameProgressHost>? hosts = null, byte[]? testerKey = null) {
        Enabled = enabled; Reason = reason; Hosts = hosts ?? Array.Empty<GameProgressHost>(); _testerKey = testerKey;
    }

    public static GameProgressLabOptions Disabled(string reason = "not_configured") => new(false, reason);

    /// <summary>
    /// Reads the operator's options file. It never throws: a missing, oversized or invalid file,
    /// or an unavailable capability catalog, gives a disabled instance.
    /// </summary>
    public static GameProgressLabOptions Load(string path) {
        try {
            var file = new FileInfo(path);
            if (!file.Exists) return Disabled("not_configured");
            if (file.Length > MaximumConfigBytes) return Disabled("invalid_config");
            var bytes = File.ReadAllBytes(path);
            // The duplicate scan runs on a parsed document first, so a name repeated in any object
            // at any depth rejects the file.
            using (var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 }))
                if (DuplicateKeys(document.RootElement)) return Disabled("invalid_config");
            var settings = JsonSerializer.Deserialize<Settings>(bytes, Json);
            if (settings is not { Version: 1 }) return Disabled("invalid_config");
            // A missing or false enabled flag is reported as disabled rather than invalid_config.
            if (settings.Enabled is not true) return Disabled("disabled");
            // Hosts must number one to eight, none null, with positive ids and no id repeated.
            if (settings.Hosts is not { Length: > 0 and <= MaximumHosts } hosts || hosts.Any(h => h is null || h.HostId <= 0) || hosts.DistinctBy(h => h.HostId).Count() != hosts.Length)
                return Disabled("invalid_config");
            // Each host needs one to four files, each with a collectable game and a valid spool
            // path. Paths may not repeat within a host even in different letter case, though two
            // hosts may list the same path.
            foreach (var host in hosts)
                if (host.Files is not { Length: > 0 and <= MaximumSourcesPerHost } files || files.Any(f => f is null || !IsGame(f.Game) || !IsSpoolPath(f.Path)) || files.DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Count() != files.Length)
                    return Disabled("invalid_config");
            if (settings.TesterKey is not null && !IsTesterKey(settings.TesterKey)) return Disabled("invalid_config");
            return new(true, "configured",
                hosts.Select(h => new GameProgressHost(h.HostId, h.Files!.Select(f => new GameProgressSource(f.Game!, f.Path!)).ToArray())).ToArray(),
                settings.TesterKey is null ? null : Convert.FromHexString(settings.TesterKey));
        }
        catch (InvalidOperationException) {
            // IsGame reads the embedded capability catalog, which throws when it is missing or bad.
            return Disabled("catalog_unavailable");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) {
            return Disabled("invalid_config");
        }
    }

    public GameProgressHost? FindHost(int hostId) => Hosts.FirstOrDefault(h => h.HostId == hostId);
    public static bool IsGame(string? value) => GameProgressCatalog.IsCollectable(value);

    /// <summary>
    /// IsTesterKey runs before FromHexString, so a malformed candidate gives false instead of
    /// throwing.
    /// </summary>
    public bool AuthorizeTester(string? candidate) => Enabled && _testerKey != null && IsTesterKey(candidate) && CryptographicOperations.FixedTimeEquals(_testerKey, Convert.FromHexString(candidate!));

    private static bool IsTesterKey(string? value) => value != null && value.Length == 64 && value.All(char.IsAsciiHexDigit);

    private sealed class Settings
    {
        public int Version { get; set; }
        public bool? Enabled { get; set; }
        public string? TesterKey { get; set; }
        public HostSetting[]? Hosts { get; set; }
    }

    private sealed class HostSetting
    {
        public int HostId { get; set; }
        public FileSetting[]? Files { get; set; }
    }

    private sealed class FileSetting
    {
        public string? Game { get; set; }
        public string? Path { get; set; }
    }

    /// <summary>
    /// Web defaults give camelCase names. With case-insensitive matching off and unmapped members
    /// disallowed, a key such as Hosts, or any unknown key, makes deserialization throw, which Load
    /// reports as invalid_config.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {
        MaxDepth = 8,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// Names are compared ordinally, so keys that differ only in case are not duplicates here.
    /// </summary>
    private static bool DuplicateKeys(JsonElement element) {
        if (element.ValueKind == JsonValueKind.Object) {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in element.EnumerateObject())
                if (!names.Add(p.Name) || DuplicateKeys(p.Value)) return true;
        } else if (element.ValueKind == JsonValueKind.Array)
            foreach (var i in element.EnumerateArray())
                if (DuplicateKeys(i)) return true;
        return false;
    }

    public static bool IsSpoolPath(string? path) {
        // Only drive-rooted paths such as C:\data\p.json pass. They must be 8 to 1024 characters,
        // with no control, wildcard, quote, pipe, angle or percent characters, no forward slash,
        // no colon after the drive, and a .json ending in any case.
        if (path is null || path.Length is < 8 or > 1024 || path.Any(char.IsControl) || path.Contains('%') || path.Contains('"') || path.Contains('*') || path.Contains('?') || path.Contains('|') || path.Contains('<') || path.Contains('>') || path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' || path[3..].Contains(':') || path.Contains('/') || !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
        var parts = path[3..].Split('\\');
        // Each segment after the root must be non-empty, so no doubled or trailing backslash. It
        // must not be . or .., end in a space or dot, or be a device name, so C:\a\..\b.json
        // fails.
        return parts.All(p => p.Length > 0 && p != "." && p != ".." && !p.EndsWith(' ') && !p.EndsWith('.') && !IsDeviceName(p));
    }

    private static bool IsDeviceName(string part) {
        // Only the text before the first dot counts, so nul.json and COM1.x.json are device names
        // while COM0 and CONSOLE are not.
        var name = part.Split('.')[0].ToUpperInvariant();
        return name is "CON" or "PRN" or "AUX" or "NUL" || name.Length == 4 && name[3] is >= '1' and <= '9' && (name.StartsWith("COM") || name.StartsWith("LPT"));
    }
}
