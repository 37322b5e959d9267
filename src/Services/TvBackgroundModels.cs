/*
 * Models a TV background image and ambient glow read from JSON, each with a validity check
 * restricting values to fixed sets and ranges.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class TvImage
{
    /// <summary>
    /// Anchored with \A and \z, so the entire URL must match, and a trailing path or query fails.
    /// </summary>
    private static readonly Regex MediaUrl = new(
        @"\Ahttps://fenmeno\.example/storage/pictures/clubTvImages/[a-z0-9]{15}/[a-zA-Z0-9_-]{1,180}\.(?:png|jpg|webp|gif)\z",
        RegexOptions.CultureInvariant);

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("fit")]
    public string Fit { get; set; } = "";

    public bool IsValid()
    {
        // The comparison is case-sensitive, so "Cover" fails.
        return Fit is "contain" or "cover" && Url is not null && MediaUrl.IsMatch(Url);
    }
}

public sealed class TvAmbient
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("color")]
    public string Color { get; set; } = "status";

    [JsonPropertyName("blur")]
    public double Blur { get; set; } = 24;

    [JsonPropertyName("intensity")]
    public double Intensity { get; set; } = 0.35;

    [JsonPropertyName("target")]
    public string Target { get; set; } = "both";

    public static bool IsValid(TvAmbient? ambient)
    {
        // A null Color becomes empty and fails; Blur must lie in 0–64 and Intensity in 0–1, with
        // NaN and infinities rejected.
        return ambient is not null
            && (ambient.Color == "status" || Regex.IsMatch(ambient.Color ?? "", "^#[a-fA-F0-9]{6}$"))
            && double.IsFinite(ambient.Blur) && 0 <= ambient.Blur && ambient.Blur <= 64
            && double.IsFinite(ambient.Intensity) && 0 <= ambient.Intensity && ambient.Intensity <= 1
            && ambient.Target is "block" or "text" or "both";
    }
}
