/*
 * Keeps the taskbar settings as one JSON file and a random read token as another, both in a given
 * directory. Read returns the stored settings, or the built-in defaults when no file exists,
 * together with a SHA-256 revision. Save accepts new settings only when the caller passes the
 * revision it last read, so two writers cannot overwrite each other unseen. Stored and saved
 * settings both go through Validate, which demands exactly Factory's key set, bounds every value
 * and rebuilds the object in Factory's key order. ReadToken creates the token on first use, and
 * AuthorizeRead compares a caller's token with it; one lock serialises all file access.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class TaskbarSettingsStore
{
    /// <summary>
    /// Cap on both the settings file and the compact JSON of any validated object: 131072 bytes.
    /// </summary>
    public const int MaximumBytes = 128 * 1024;
    private readonly string settingsDirectory;
    /// <summary>
    /// One lock guards both files; AuthorizeRead enters ReadToken while already holding it, which
    /// works because C# locks are reentrant.
    /// </summary>
    private readonly object gate = new();

    public TaskbarSettingsStore(string directory)
    {
        settingsDirectory = directory;
    }

    private string SettingsPath => Path.Combine(settingsDirectory, "taskbar-default-settings.json");
    private string TokenPath => Path.Combine(settingsDirectory, "taskbar-read-token.json");

    /// <summary>
    /// Parses a new object on every access, so callers may change it freely; its keys and their
    /// order define the schema Validate enforces and the key order of every validated result.
    /// </summary>
    public static JsonObject Factory => JsonNode.Parse("""
{"version":1,"accent":"#8b7cff","background":"#10131d","text":"#f4f5fb","height":48,
 "edge":"bottom","monitor":"primary","showLabels":true,"showRunning":true,
 "hiddenRunningExecutables":["gizmoclient.exe"],"systemButtons":["sound","microphone","network","clock"],
 "shellButtons":["start","search","task-view","notifications","show-desktop"],
 "showTray":true,"showPreviews":true,"groupWindows":"always","trayRules":[{"id":"exe:gizmoclient.exe","mode":"hidden"}],
 "pins":[{"id":"notepad","label":"Блокнот","path":"C:\\Windows\\System32\\notepad.exe","args":[],"visible":true},
         {"id":"files","label":"Проводник","path":"C:\\Windows\\explorer.exe","args":[],"visible":true}]}
""")!.AsObject();

    /// <summary>
    /// Hashes the compact JSON text, so any change in a value or in key order changes the revision;
    /// validated objects always use Factory's order, so equal settings give equal revisions.
    /// </summary>
    private static string Revision(JsonObject value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToJsonString()))).ToLowerInvariant();

    public Snapshot Read() { lock (gate) return ReadLocked(); }

    private Snapshot ReadLocked()
    {
        // A missing file falls back to the defaults without writing them; an existing file that is
        // too large, not an object or invalid throws instead.
        var current = File.Exists(SettingsPath) ? Validate(ReadLimited(SettingsPath, MaximumBytes).AsObject()) : Factory;
        return new Snapshot(current, Revision(current));
    }

    public Snapshot Save(JsonObject config, string revision)
    {
        // Validation runs before the lock is taken because it touches no shared state.
        var validated = Validate(config);
        lock (gate)
        {
            // The revision check and the write share one lock, so two savers holding the same
            // revision cannot both succeed; a first save must pass the revision Read gave for the
            // defaults.
            if (string.IsNullOrEmpty(revision) || ReadLocked().Revision != revision) throw new ConflictException();
            WriteAtomic(SettingsPath, validated.ToJsonString());
            return new Snapshot(validated, Revision(validated));
        }
    }

    public string ReadToken()
    {
        lock (gate)
        {
            if (File.Exists(TokenPath))
            {
                // An existing token file may be at most 1024 bytes and must hold exactly 64
                // lowercase hex characters; a corrupt file throws rather than being replaced.
                var existing = ReadLimited(TokenPath, 1024)["token"]?.GetValue<string>();
                if (existing == null || !System.Text.RegularExpressions.Regex.IsMatch(existing, "^[a-f0-9]{64}\\z"))
                    throw new InvalidDataException("Invalid taskbar read token.");
                return existing;
            }
            // 32 random bytes as lowercase hex give the 64-character form that both format checks
            // require.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            WriteAtomic(TokenPath, new JsonObject { ["token"] = token }.ToJsonString());
            return token;
        }
    }

    public bool AuthorizeRead(string? supplied)
    {
        if (supplied == null || !System.Text.RegularExpressions.Regex.IsMatch(supplied, "^[a-f0-9]{64}\\z")) return false;
        lock (gate)
        {
            // Checked first because ReadToken would otherwise create a token as a side effect of
            // an authorisation attempt.
            if (!File.Exists(TokenPath)) return false;
            // FixedTimeEquals takes the same time wherever the bytes differ; both sides are 64
            // ASCII bytes at this point.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(ReadToken()), Encoding.ASCII.GetBytes(supplied));
        }
    }

    private static JsonNode ReadLimited(string path, int maximum)
    {
        using var stream = File.OpenRead(path);
        // The length is checked on the open stream before parsing, so an oversized file is never
        // parsed; a JSON null literal yields null and is rejected as empty.
        if (stream.Length > maximum) throw new InvalidDataException("Taskbar settings exceed the size limit.");
        return JsonNode.Parse(stream) ?? throw new InvalidDataException("Empty taskbar settings.");
    }

    private void WriteAtomic(string path, string value)
    {
        Directory.CreateDirectory(settingsDirectory);
        // A random temporary name beside the target keeps the final move in the same directory;
        // CreateNew fails rather than reuse an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(value));
                // Flushing to disk before the rename means the target holds either the old content
                // or the complete new content.
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file only remains when writing or moving failed, and is removed here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static bool ByteLength(string value, int maximum) => Encoding.UTF8.GetByteCount(value) <= maximum;
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters; any control character, including tab and
    /// newline, fails.
    /// </summary>
    private static bool Text(string value, int maximum) => ByteLength(value, maximum) && !value.Any(char.IsControl);
    private static bool Choice(JsonObject obj, string key, params string[] choices) =>
        choices.Contains(obj[key]?.GetValue<string>());

    private static void Keys(JsonObject obj, params string[] keys)
    {
        // Equal counts plus every key being allowed means the key sets match exactly, since object
        // keys are unique; a key whose value is JSON null also fails.
        if (obj.Count != keys.Length || obj.Any(pair => pair.Value == null || !keys.Contains(pair.Key)))
            throw new InvalidDataException("Unknown or missing taskbar settings.");
    }

    private static JsonArray Array(JsonObject obj, string key, int max)
    {
        if (obj[key] is not JsonArray array || array.Count > max) throw new InvalidDataException("Invalid taskbar list.");
        return array;
    }

    private static void Options(JsonObject obj, string key, params string[] choices)
    {
        // The list is capped at the number of choices and may hold each choice at most once, in
        // any order; an empty list passes.
        var values = Array(obj, key, choices.Length).Select(node => node!.GetValue<string>()).ToArray();
        if (values.Distinct().Count() != values.Length || values.Any(value => !choices.Contains(value)))
            throw new InvalidDataException("Invalid taskbar buttons.");
    }

    public static JsonObject Validate(JsonObject input)
    {
        var defaults = Factory;
        Keys(input, defaults.Select(pair => pair.Key).ToArray());
        if (Encoding.UTF8.GetByteCount(input.ToJsonString()) > MaximumBytes) throw new InvalidDataException("Taskbar settings exceed 128 Kb.");
        // Version must be exactly 1 and height 44 to 96 inclusive, so 40 or 100 fail.
        if (input["version"]?.GetValue<int>() != 1 || input["height"]?.GetValue<int>() is not (>= 44 and <= 96) ||
            !Choice(input, "edge", "top", "bottom") || !Choice(input, "monitor", "primary", "current") ||
            !Choice(input, "groupWindows", "always", "never")) throw new InvalidDataException("Invalid taskbar layout.");
        foreach (var key in new[] { "accent", "background", "text" })
            if (!System.Text.RegularExpressions.Regex.IsMatch(input[key]!.GetValue<string>(), "^#[0-9a-fA-F]{6}\\z"))
                throw new InvalidDataException("Invalid taskbar color.");
        foreach (var key in new[] { "showLabels", "showRunning", "showTray", "showPreviews" })
            _ = input[key]!.GetValue<bool>();
        var hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in Array(input, "hiddenRunningExecutables", 128))
        {
            var value = node!.GetValue<string>();
            // A name must be longer than ".exe" itself, so "a.exe" passes and ".exe" fails;
            // separators, colons, wildcards and shell characters are refused, and repeats are
            // caught ignoring case.
            if (value.Length <= 4 || !Text(value, 260) || value != value.Trim() ||
                !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || value.Any(c => "\\/:*?\"<>|&;`".Contains(c)) ||
                !hidden.Add(value)) throw new InvalidDataException("Invalid hidden application name.");
        }
        Options(input, "systemButtons", "sound", "microphone", "network", "language", "clock");
        Options(input, "shellButtons", "start", "search", "task-view", "notifications", "show-desktop");
        // Pin ids are compared case-sensitively, unlike hidden names and tray ids.
        var ids = new HashSet<string>();
        foreach (var node in Array(input, "pins", 24))
        {
            var pin = node!.AsObject();
            Keys(pin, "id", "label", "path", "args", "visible");
            var id = pin["id"]!.GetValue<string>();
            var label = pin["label"]!.GetValue<string>();
            var path = pin["path"]!.GetValue<string>();
            // A path must start with a drive letter, end in .exe, have no further colon and no .
            // or .. segment: C:\Windows\explorer.exe passes, C:\a\..\b.exe fails.
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-zA-Z0-9_-]{1,48}\\z") || !ids.Add(id) ||
                string.IsNullOrWhiteSpace(label) || !Text(label, 120) || !Text(path, 1024) ||
                !System.Text.RegularExpressions.Regex.IsMatch(path, "^[a-zA-Z]:[\\\\/].+\\.exe$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                path[2..].Contains(':') || path.Any(c => "\"<>|*?&;`".Contains(c)) ||
                path.Split('\\', '/').Any(part => part == "." || part == "..")) throw new InvalidDataException("Invalid pinned application.");
            _ = pin["visible"]!.GetValue<bool>();
            foreach (var arg in Array(pin, "args", 16))
                if (!Text(arg!.GetValue<string>(), 2048)) throw new InvalidDataException("Invalid application arguments.");
        }
        var tray = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in Array(input, "trayRules", 256))
        {
            var rule = node!.AsObject();
            Keys(rule, "id", "mode");
            var id = rule["id"]!.GetValue<string>();
            if (id.Length == 0 || !Text(id, 512) || !tray.Add(id) || !Choice(rule, "mode", "show", "overflow", "hidden"))
                throw new InvalidDataException("Invalid tray rule.");
        }
        // Each value is deep-cloned into a new object in Factory's key order, so the result shares
        // no nodes with the input and its revision ignores input key order.
        return new JsonObject(defaults.Select(pair => KeyValuePair.Create(pair.Key, input[pair.Key]?.DeepClone())));
    }

    public sealed record Snapshot(JsonObject Config, string Revision);
    /// <summary>
    /// Thrown by Save when the revision is empty or no longer matches the stored settings.
    /// </summary>
    public sealed class ConflictException : Exception;
}
