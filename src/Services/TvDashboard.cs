using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>Versioned authored TV schedule screen.</summary>
public sealed class TvDashboard
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; } = 1920;
    [JsonPropertyName("height")] public int Height { get; set; } = 1080;
    [JsonPropertyName("background")] public string Background { get; set; } = "#0b1119";
    [JsonPropertyName("accent")] public string Accent { get; set; } = "#22d3ee";
    /// <summary>Optional background image.</summary>
    [JsonPropertyName("backgroundImage")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TvImage? BackgroundImage { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("widgets")] public List<TvWidget> Widgets { get; set; } = [];
    [JsonPropertyName("mapBookings")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MapBookings { get; set; }
    [JsonPropertyName("appearance")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public TvAppearance? Appearance { get; set; }
    [JsonPropertyName("customCss")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CustomCss { get; set; }

    /// <summary>
    /// A missing dashboard is valid. Otherwise sizes, colours, the image, texts, widgets, styles
    /// and the JSON size must all be within bounds.
    /// </summary>
    public static bool IsValid(TvDashboard? d) => d is null || d.Version == 1
        && d.Width is >= 320 and <= 7680 && d.Height is >= 320 and <= 7680 && Color(d.Background) && Color(d.Accent)
        && (d.BackgroundImage is null || d.BackgroundImage.IsValid()) && Text(d.Title, 200)
        && d.Widgets is { Count: <= 64 } && d.Widgets.All(w => w is not null && Text(w.Kind, 64) && w.Kind.Length > 0)
        && (d.MapBookings is null || Text(d.MapBookings, 64))
        && TvAppearance.IsValid(d.Appearance) && TvAppearance.IsCssValid(d.CustomCss) && Utf8Size(d) <= 256 * 1024;

    /// <summary>
    /// Length counts UTF-16 units, not bytes; tab, newline and carriage return are the only control
    /// characters allowed.
    /// </summary>
    private static bool Text(string? value, int max) => value is not null && value.Length <= max &&
        !value.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r');
    private static bool Color(string? value) => value is not null && Regex.IsMatch(value, "^#[a-fA-F0-9]{6}$");
    private static int Utf8Size(TvDashboard value)
    {
        // Relaxed escaping leaves most non-ASCII text unescaped; the naming policy only affects
        // properties without an explicit JSON name.
        var json = JsonSerializer.Serialize(value, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        var unescaped = new System.Text.StringBuilder(json.Length);
        for (var i = 0; i < json.Length; i++)
        {
            // Plain characters and a final lone backslash are copied as they are; a short escape
            // such as \" is copied as both characters and counts two bytes.
            if (json[i] != '\\' || i + 1 >= json.Length) unescaped.Append(json[i]);
            else if (json[i + 1] != 'u' || i + 5 >= json.Length) unescaped.Append(json[i]).Append(json[++i]);
            else
            {
                var code = Convert.ToInt32(json.Substring(i + 2, 4), 16);
                if (char.IsHighSurrogate((char)code) && i + 11 < json.Length && json[i + 6] == '\\' &&
                    json[i + 7] == 'u' && char.IsLowSurrogate((char)Convert.ToInt32(json.Substring(i + 8, 4), 16)))
                {
                    unescaped.Append((char)code)
                        .Append((char)Convert.ToInt32(json.Substring(i + 8, 4), 16));
                    i += 11;
                }
                else
                {
                    // An unpaired surrogate keeps its six-character escape text and so counts 6
                    // bytes.
                    if (char.IsHighSurrogate((char)code) || char.IsLowSurrogate((char)code))
                    {
                        unescaped.Append(json, i, 6);
                        i += 5;
                    }
                    else
                    {
                        unescaped.Append((char)code);
                        i += 5;
                    }
                }
            }
        }
        return System.Text.Encoding.UTF8.GetByteCount(unescaped.ToString());
    }
}

/// <summary>One block of a TV dashboard; hidden blocks are not drawn.</summary>
public sealed class TvWidget
{
    /// <summary>
    /// Empty by default, so a widget that leaves out its kind fails IsValid.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("visible")] public bool Visible { get; set; }
}
