/*
 * Describes dashboard styling in two forms and checks both against fixed limits. TvAppearance
 * holds structured choices of font, scale, colours, opacity, radius, padding and border, which
 * IsValid checks, treating a null appearance as valid. IsCssValid accepts a restricted stylesheet:
 * only class selectors from a fixed set, only properties from an allow-list, and only values built
 * from a narrow character set.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>Набор ограниченных безопасных стилей проекта.</summary>
public sealed class TvAppearance
{
    private const string Token =
        @"\.(?:tv-[a-z0-9_-]+|pc-number|pc-time|host-booking|booking-clock|booking-day|tile-num|tile-time)";

    /// <summary>
    /// Allow-list of property names, matched ordinally; IsCssValid lowercases each name before the
    /// lookup.
    /// </summary>
    private static readonly HashSet<string> Properties = new(
        "color background background-color border border-color border-width border-style border-radius padding padding-top padding-right padding-bottom padding-left margin margin-top margin-right margin-bottom margin-left font-size font-weight font-family font-style line-height letter-spacing text-align text-transform text-shadow box-shadow opacity gap display flex-direction align-items justify-content"
            .Split(' '), StringComparer.Ordinal);

    [JsonPropertyName("font")] public string Font { get; set; } = "play";
    [JsonPropertyName("fontScale")] public double FontScale { get; set; } = 1;
    [JsonPropertyName("textColor")] public string TextColor { get; set; } = "#f1f5f9";
    [JsonPropertyName("surfaceColor")] public string SurfaceColor { get; set; } = "#161b25";
    [JsonPropertyName("surfaceOpacity")] public double SurfaceOpacity { get; set; } = .92;
    [JsonPropertyName("radius")] public double Radius { get; set; } = 20;
    [JsonPropertyName("padding")] public double Padding { get; set; } = 20;
    [JsonPropertyName("borderColor")] public string BorderColor { get; set; } = "#334155";
    [JsonPropertyName("borderWidth")] public double BorderWidth { get; set; } = 1;

    private static bool Color(string? s) => s is not null && Regex.IsMatch(s, "^#[a-fA-F0-9]{6}$");
    private static bool Range(double n, double min, double max) => double.IsFinite(n) && n >= min && n <= max;

    /// <summary>
    /// An unknown font fails at once; otherwise every colour must be six-digit hex and every number
    /// finite and inside its inclusive range, such as opacity 0 to 1 and border width 0 to 8.
    /// </summary>
    public static bool IsValid(TvAppearance? a) => a is null || a.Font switch
    {
        "play" or "system" or "arial" or "segoe" => Color(a.TextColor) && Color(a.SurfaceColor) && Color(a.BorderColor)
                                                    && Range(a.FontScale, .5, 2) && Range(a.SurfaceOpacity, 0, 1)
                                                    && Range(a.Radius, 0, 64) && Range(a.Padding, 0, 64)
                                                    && Range(a.BorderWidth, 0, 8),
        _ => false
    };

    public static bool IsCssValid(string? value)
    {
        if (string.IsNullOrEmpty(value)) return true;
        // Rejecting '<', backslash, '@' and control characters up front rules out tag text, CSS
        // escapes and at-rules anywhere in the input.
        if (value.Length > 8000 || Regex.IsMatch(value,
                @"[<\\@\u0000-\u0008\u000b\u000c\u000e-\u001f\u007f-\u009f]")) return false;
        // Comments are removed shortest match first; any marker left over means an unclosed or
        // stray comment delimiter.
        var trimmed = Regex.Replace(value, @"/\*[\s\S]*?\*/", "").Trim();
        if (trimmed.Contains("/*") || trimmed.Contains("*/")) return false;
        var position = 0;
        var blocks = 0;
        foreach (Match rule in Regex.Matches(trimmed, @"([^{}]+)\{([^{}]*)\}"))
        {
            // Text between the previous rule and this one must be blank, so characters outside any
            // rule fail; at most 64 rules are allowed.
            if (trimmed[position..rule.Index].Trim().Length != 0 || ++blocks > 64) return false;
            var selectors = rule.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
            // Each of up to eight selectors is one allowed class or a chain of them joined by
            // spaces or '>', such as .tv-card > .pc-number.
            if (selectors.Length > 8 || selectors.Any(s => !Regex.IsMatch(s,
                    @"^\.(?:tv-[a-z0-9_-]+|pc-number|pc-time|host-booking|booking-clock|booking-day|tile-num|tile-time)(?:(?: +| *> *)\.(?:tv-[a-z0-9_-]+|pc-number|pc-time|host-booking|booking-clock|booking-day|tile-num|tile-time))*$")))
                return false;
            var declarations = rule.Groups[2].Value.Split(';').Select(s => s.Trim()).Where(s => s.Length != 0).ToArray();
            if (declarations.Length > 40) return false;
            foreach (var declaration in declarations)
            {
                var separator = declaration.IndexOf(':');
                // No colon, or a colon at index 0 leaving an empty property name, fails.
                if (separator < 1) return false;
                var property = declaration[..separator].Trim().ToLowerInvariant();
                var propertyValue = declaration[(separator + 1)..].Trim();
                // Values are 1 to 300 characters of letters, digits and a few punctuation marks,
                // and words such as url, image-set or expression are refused anywhere in them,
                // ignoring case.
                if (!Properties.Contains(property) || propertyValue.Length is > 300 or 0 ||
                    !Regex.IsMatch(propertyValue, @"^[a-zA-Z0-9#.,()%+\- '""!]+$") ||
                    Regex.IsMatch(propertyValue, @"url|image-set|expression|behavior|binding", RegexOptions.IgnoreCase))
                    return false;
            }
            position = rule.Index + rule.Length;
        }
        // Trailing text must be blank, and non-blank input needs at least one rule:
        // ".tv-title{color:#fff}" passes, "color: red" fails, and input made only of comments
        // passes.
        return trimmed[position..].Trim().Length == 0 && (trimmed.Length == 0 || blocks > 0);
    }
}
