/*
 * Loads named SQL queries from the assembly's embedded .sql resources and layers .sql files from
 * an override directory on top of them. Each file's comment header gives the query name, timeout
 * and typed parameters, and the body is hashed. Embedded files are parsed once, lazily. The merged
 * dictionary, its override fingerprint and the last check time are shared state guarded by one
 * lock, and the override directory is rescanned at most every two seconds. Callers get an Entry
 * through Entries or Find, use Bind to turn a JSON params object into typed values keyed by
 * parameter name, and use DbTypeOf to map the declared type names.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GizmoV3.Plugin.FenmeNo.Sql;

/// <summary>
/// The registry of every SQL query the plugin may execute. The embedded text is the
/// fallback; overrides win where the same query name is defined in both.
/// </summary>
public static class SqlCatalog
{
    /// <summary>
    /// Embedded resources are read and parsed on the first access to Entries, not when the type
    /// loads.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, Entry>> _embedded = new(LoadEmbedded);
    /// <summary>
    /// Serializes the check-and-rebuild in Entries, so _merged, _overrideStamp, _checkedAt and
    /// OverrideErrors are updated together.
    /// </summary>
    private static readonly object _gate = new();
    private static IReadOnlyDictionary<string, Entry>? _merged;
    private static string _overrideStamp = "none";
    private static DateTime _checkedAt = DateTime.MinValue;

    public static string OverrideDirectory =>
        Path.Combine(Helpers.PathHelper.PluginDir, "sql");

    /// <summary>
    /// Replaced whole on every merge. It holds one "file: message" entry per override file that
    /// failed to parse, or the message of a directory-level failure.
    /// </summary>
    public static IReadOnlyList<string> OverrideErrors { get; private set; } = Array.Empty<string>();

    public static IReadOnlyDictionary<string, Entry> Entries
    {
        get
        {
            lock (_gate)
            {
                // Throttle: a call at 0s scans the directory, a call at 1.5s returns the cached
                // dictionary untouched, and a call at 2.1s scans again.
                if (_merged is null || (DateTime.UtcNow - _checkedAt) > TimeSpan.FromSeconds(2))
                {
                    _checkedAt = DateTime.UtcNow;
                    var stamp = OverrideStamp();
                    // The dictionary is rebuilt only when the fingerprint differs. A change that
                    // leaves the file count, write times and sizes equal yields the same stamp and
                    // no rebuild.
                    if (_merged is null || stamp != _overrideStamp)
                    {
                        // Every merge starts again from the embedded set, so deleting an override
                        // file brings back the embedded query of that name.
                        _merged = Merge(_embedded.Value);
                        _overrideStamp = stamp;
                    }
                }
                return _merged!;
            }
        }
    }

    /// <summary>
    /// Returns null for an unknown name. The lookup ignores case because the dictionaries use
    /// OrdinalIgnoreCase.
    /// </summary>
    public static Entry? Find(string name) => Entries.GetValueOrDefault(name);

    private static IReadOnlyDictionary<string, Entry> LoadEmbedded()
    {
        var assembly = typeof(SqlCatalog).Assembly;
        var result = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // The query name comes from the file's header, not from the resource name.
        foreach (var resource in assembly.GetManifestResourceNames()
                     .Where(n => n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var entry = Parse(reader.ReadToEnd(), resource);
            // Two embedded files declaring the same name make loading throw, so Entries cannot be
            // read.
            if (!result.TryAdd(entry.Name, entry))
                throw new InvalidOperationException($"duplicate query name {entry.Name} ({resource})");
        }
        return result;
    }

    /// <summary>
    /// The fingerprint is the file count plus each file's write-time ticks and length, in the order
    /// GetFiles returns them. Any IO error yields "unreadable", which differs from a previous good
    /// stamp and so triggers a rebuild.
    /// </summary>
    private static string OverrideStamp()
    {
        try
        {
            if (!Directory.Exists(OverrideDirectory)) return "none";
            var files = Directory.GetFiles(OverrideDirectory, "*.sql", SearchOption.AllDirectories);
            return files.Length + ":" + string.Join(",", files.Select(f =>
                File.GetLastWriteTimeUtc(f).Ticks + "/" + new FileInfo(f).Length));
        }
        catch { return "unreadable"; }
    }

    private static IReadOnlyDictionary<string, Entry> Merge(IReadOnlyDictionary<string, Entry> embedded)
    {
        // Starts from a case-insensitive copy of the embedded set, and overrides then replace
        // entries by name.
        var result = new Dictionary<string, Entry>(embedded, StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        try
        {
            if (Directory.Exists(OverrideDirectory))
            {
                // Subdirectories are included. Paths are sorted ordinally, so when two override
                // files declare the same name, the later path wins.
                foreach (var file in Directory.GetFiles(OverrideDirectory, "*.sql", SearchOption.AllDirectories)
                             .OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        // A file that fails to parse is recorded and skipped, while the other
                        // files still apply. Its query keeps the embedded version, or the one from
                        // an earlier override path.
                        var entry = Parse(File.ReadAllText(file, Encoding.UTF8), file) with { Source = "override" };
                        result[entry.Name] = entry;
                    }
                    catch (Exception ex) { errors.Add(Path.GetFileName(file) + ": " + ex.Message); }
                }
            }
        }
        catch (Exception ex) { errors.Add(ex.Message); }
        OverrideErrors = errors;
        return result;
    }

    /// <summary>
    /// The header runs until the first line that is neither blank nor a "--" comment. Example: "--
    /// name: GetUser", "-- timeout: 10", "-- param: id int", a blank line, then "SELECT ..." gives
    /// name GetUser, timeout 10, one param id of type int, and a body starting at SELECT. After the
    /// body starts, "--" lines are kept as SQL.
    /// </summary>
    private static Entry Parse(string text, string resource)
    {
        string? name = null;
        // Used when no timeout header is given.
        var timeout = 30;
        var parameters = new List<Param>();
        var body = new StringBuilder();
        var inHeader = true;

        foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            if (inHeader && line.StartsWith("--", StringComparison.Ordinal))
            {
                var header = line[2..].Trim();
                var colon = header.IndexOf(':');
                // Lines with no colon, or that start with one, are ignored, so ordinary comments
                // may sit in the header. Unknown keys also fall through the switch.
                if (colon <= 0) continue;
                var key = header[..colon].Trim().ToLowerInvariant();
                var value = header[(colon + 1)..].Trim();
                switch (key)
                {
                    case "name": name = value; break;
                    // Non-numeric text throws FormatException, which fails embedded loading or is
                    // recorded for an override file.
                    case "timeout": timeout = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "param": parameters.Add(ParseParam(value, resource)); break;
                }
                continue;
            }
            // Blank lines are dropped only inside the header; after the body starts they are kept.
            if (inHeader && line.Length == 0) continue;
            inHeader = false;
            // The untrimmed line is appended so indentation survives. Line endings were already
            // normalized to '\n'.
            body.Append(rawLine).Append('\n');
        }

        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException(resource + ": missing '-- name:' header");
        var sql = body.ToString().TrimEnd();
        // The hash is the first 12 lowercase hex characters of the SHA-256 of the trimmed body, so
        // header edits do not change it.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql))).Substring(0, 12).ToLowerInvariant();
        return new Entry(name!, sql, parameters, timeout, hash);
    }

    /// <summary>
    /// Expects exactly "name type". The '?' is stripped before "[]", so "int[]?" is an optional int
    /// list, while "int?[]" leaves "int?" and is rejected. The type is lowercased, but the name is
    /// kept as written.
    /// </summary>
    private static Param ParseParam(string value, string resource)
    {
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) throw new InvalidOperationException(resource + ": bad param line '" + value + "'");
        var type = parts[1].ToLowerInvariant();
        var optional = type.EndsWith('?');
        if (optional) type = type[..^1];
        var isList = type.EndsWith("[]", StringComparison.Ordinal);
        if (isList) type = type[..^2];
        var ok = type is "int" or "bigint" or "string" or "decimal" or "bool" or "date" or "guid" or "datetime"
            or "schedule";
        if (!ok) throw new InvalidOperationException(resource + ": unknown param type '" + parts[1] + "'");
        return new Param(parts[0], type, isList, optional);
    }

    /// <summary>
    /// Binds a JSON 'params' object onto the query's declared parameters. Unknown names and a
    /// missing required parameter fail with a message that names the parameter.
    /// </summary>
    public static Dictionary<string, object?> Bind(Entry entry, JsonElement? input)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var provided = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // A missing input, JSON null or undefined means no parameters; any other non-object value
        // is rejected.
        if (input is { ValueKind: JsonValueKind.Object } obj)
            foreach (var prop in obj.EnumerateObject()) provided[prop.Name] = prop.Value;
        else if (input is not null && input.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            throw new BindingException("params must be an object");

        // Unknown names are rejected before any value is converted.
        foreach (var name in provided.Keys)
            if (!entry.Params.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new BindingException($"unknown parameter '{name}' for {entry.Name}");

        foreach (var def in entry.Params)
        {
            // A JSON null counts as absent. Optional parameters still get a null entry, so the
            // result has a key for every declared parameter.
            if (!provided.TryGetValue(def.Name, out var element) || element.ValueKind == JsonValueKind.Null)
            {
                if (!def.Optional)
                    throw new BindingException($"parameter '{def.Name}' is required for {entry.Name}");
                result[def.Name] = null;
                continue;
            }
            try
            {
                // A schedule is checked before IsList, so a schedule parameter is always parsed as
                // one whole array.
                if (def.Type == "schedule")
                {
                    result[def.Name] = ParseSchedule(element);
                }
                else if (def.IsList)
                {
                    // This BindingException is not among the types caught below, so it passes
                    // through unchanged.
                    if (element.ValueKind != JsonValueKind.Array)
                        throw new BindingException($"parameter '{def.Name}' must be an array");
                    var values = new List<object?>();
                    foreach (var item in element.EnumerateArray()) values.Add(ConvertValue(def.Type, item));
                    result[def.Name] = values;
                }
                else
                {
                    result[def.Name] = ConvertValue(def.Type, element);
                }
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or InvalidOperationException)
            {
                // Conversion failures are rethrown with the parameter's name and declared type.
                throw new BindingException($"parameter '{def.Name}' is not a valid {def.Type}: {ex.Message}");
            }
        }
        return result;
    }

    private static object? ConvertValue(string type, JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Null) return null;
        // Strings are parsed from their content and other kinds from the raw JSON text, so "5" and
        // 5 both bind to int 5. A number bound to a string parameter becomes its raw text, and a
        // JSON number 1 bound to a bool gives true.
        var text = element.ValueKind == JsonValueKind.String ? element.GetString()! : element.GetRawText();
        return type switch
        {
            "int" => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture),
            "bigint" => long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture),
            "decimal" => decimal.Parse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture),
            "bool" => element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ when text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) => true,
                _ when text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase) => false,
                _ => throw new FormatException("bool must be true, false, 1 or 0"),
            },
            "string" => text,
            "datetime" => ParseDate(text),
            "date" => ParseDate(text).Date,
            "guid" => Guid.Parse(text),
            _ => throw new InvalidOperationException("unsupported type " + type),
        };
    }

    /// <summary>
    /// Clamps each window: weekday to 1..7 with default 1, startHour to 0..29 with default 0, and
    /// endHour to 1..30 with default 24. A zero falls back to the default, so
    /// {"weekday":"9","endHour":0} gives weekday 7, start 0, end 24. Nothing checks that end is
    /// after start.
    /// </summary>
    private static List<SqlTemplate.ScheduleWindow> ParseSchedule(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array) throw new FormatException("schedule must be an array");
        var result = new List<SqlTemplate.ScheduleWindow>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new FormatException("schedule items must be objects");
            var weekday = Math.Min(7, Math.Max(1, JsParseIntOr(item, "weekday", 1)));
            var start = Math.Min(29, Math.Max(0, JsParseIntOr(item, "startHour", 0)));
            var end = Math.Min(30, Math.Max(1, JsParseIntOr(item, "endHour", 24)));
            result.Add(new SqlTemplate.ScheduleWindow(weekday, start, end));
        }
        return result;
    }

    // JavaScript parseInt on the property value, falling back when NaN or zero.
    private static int JsParseIntOr(JsonElement item, string property, int fallback)
    {
        // Booleans, objects and other kinds become empty text and so return the fallback.
        if (!item.TryGetProperty(property, out var value)) return fallback;
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty
            : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : string.Empty;
        text = text.TrimStart();
        var i = 0;
        if (i < text.Length && (text[i] == '-' || text[i] == '+')) i++;
        var digits = i;
        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        // Only the leading digits count: "12abc" gives 12, 3.7 gives 3, and "abc" gives the
        // fallback.
        if (i == digits) return fallback;
        // Digits too long for a long give the fallback, and values outside int range are clamped
        // to it.
        if (!long.TryParse(text[..i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed))
            return fallback;
        if (parsed == 0) return fallback;
        return (int)Math.Clamp(parsed, int.MinValue, int.MaxValue);
    }

    // A value with an explicit offset denotes an instant: convert it to UTC, then store the
    // Unspecified wall clock. Zone-less text is taken as the wall clock it says.
    private static DateTime ParseDate(string text)
    {
        // A value counts as having an offset if it ends in Z, or if it is longer than 19
        // characters and has a '+' or '-' past index 10, beyond a yyyy-MM-dd date part. A time
        // followed by +02:00 is stored two hours earlier.
        var hasOffset = text.EndsWith('Z') || text.EndsWith('z')
                        || (text.Length > 19 && (text.LastIndexOf('+') > 10 || text.LastIndexOf('-') > 10));
        if (hasOffset)
            return DateTime.SpecifyKind(
                DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime,
                DateTimeKind.Unspecified);
        return DateTime.SpecifyKind(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None), DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Schedule, string and any other type name map to DbType.String.
    /// </summary>
    public static DbType DbTypeOf(string type) => type switch
    {
        "int" => DbType.Int32,
        "bigint" => DbType.Int64,
        "decimal" => DbType.Decimal,
        "bool" => DbType.Boolean,
        "datetime" => DbType.DateTime2,
        "date" => DbType.Date,
        "guid" => DbType.Guid,
        _ => DbType.String,
    };

    /// <summary>
    /// Type holds the base type name, with the '?' and "[]" suffixes already removed.
    /// </summary>
    public sealed record Param(string Name, string Type, bool IsList, bool Optional);
    /// <summary>
    /// Source stays "embedded" unless Merge loaded the entry from an override file, which sets it
    /// to "override".
    /// </summary>
    public sealed record Entry(string Name, string Sql, IReadOnlyList<Param> Params, int TimeoutSeconds,
        string Hash, string Source = "embedded");

    /// <summary>
    /// Carries messages that name the offending parameter or state the shape expected of params.
    /// </summary>
    public sealed class BindingException : Exception
    {
        public BindingException(string message) : base(message) { }
    }
}
