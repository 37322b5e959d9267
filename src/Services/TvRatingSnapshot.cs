/*
 * Describes a rating snapshot for TV display, with a structural check and a public copy that masks
 * phone-number-like player names. ForPublic rebuilds each entry through PublicPlayerName, keeping
 * rank and score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class TvRatingSnapshot
{
    [JsonPropertyName("ratingId")]
    public string RatingId { get; set; } = "";

    [JsonPropertyName("period")]
    public string Period { get; set; } = "previous";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "unavailable";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("metric")]
    public string? Metric { get; set; }

    [JsonPropertyName("capturedAt")]
    public DateTimeOffset CapturedAt { get; set; }

    [JsonPropertyName("finalizedAt")]
    public DateTimeOffset? FinalizedAt { get; set; }

    [JsonPropertyName("startAt")]
    public DateTimeOffset? StartAt { get; set; }

    [JsonPropertyName("endAt")]
    public DateTimeOffset? EndAt { get; set; }

    [JsonPropertyName("entries")]
    public List<TvRatingEntry> Entries { get; set; } = new();

    public bool IsValid()
    {
        // RatingId must be exactly 15 ASCII letters or digits; Period and Status must be one of
        // the listed lower-case values.
        var known = Regex.IsMatch(RatingId ?? "", "^[a-zA-Z0-9]{15}$")
            && Period is "current" or "previous"
            && Status is "unavailable" or "no_results" or "finalized" or "current" or "upcoming";
        var metricOk = Metric is null or "sessionTime" or "visits" or "spending"
            or "productsPurchased" or "tasksCompleted" or "applicationTime";
        // Allows at most 20 entries, each non-null with a positive rank, a username of up to 100
        // characters and a finite, non-negative score.
        return known && Name is not null && Name.Length <= 160 && metricOk
            && Entries is not null && Entries.Count <= 20
            && Entries.All(row => row is not null && row.Rank > 0
                && row.Username is not null && row.Username.Length <= 100
                && double.IsFinite(row.Score) && row.Score >= 0);
    }

    public TvRatingSnapshot ForPublic() => new()
    {
        RatingId = RatingId, Period = Period, Status = Status, Name = Name,
        Metric = Metric, CapturedAt = CapturedAt, FinalizedAt = FinalizedAt,
        StartAt = StartAt, EndAt = EndAt,
        Entries = Entries.Select(row => new TvRatingEntry {
            Rank = row.Rank, Score = row.Score,
            Username = PublicPlayerName(row.Username)
        }).ToList(),
    };

    /// <summary>
    /// Masks a name that looks like a phone number, keeping an optional leading plus and the first
    /// two and last two digits. For example, " +1 (555) 123-4567" is trimmed, passes the pattern,
    /// yields 11 digits and becomes "+15•••••••67".
    /// </summary>
    public static string PublicPlayerName(string value)
    {
        var trimmed = value.Trim();
        // Anything with letters or other symbols is treated as a real name and returned trimmed.
        if (!Regex.IsMatch(trimmed, @"^\+?[\d\s().-]+$")) return trimmed;
        var digits = Regex.Replace(trimmed, @"\D", "");
        // A short run such as "12-34", with only 4 digits, stays unmasked.
        if (digits.Length < 10 || digits.Length > 15) return trimmed;
        return (trimmed.StartsWith('+') ? "+" : "") + digits[..2] + new string('•', digits.Length - 4) + digits[^2..];
    }
}

/// <summary>One place of a rating: rank, player name and score.</summary>
public sealed class TvRatingEntry
{
    [JsonPropertyName("rank")]
    public int Rank { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("score")]
    public double Score { get; set; }
}
