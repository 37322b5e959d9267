/*
 * Defines the signed protocol between the plugin and its module updater helper. It covers version
 * and hash formats, HMAC-SHA256 signatures over newline-joined payload text, and strict JSON
 * reading. Create signs a request with the enrollment's hex secret. Verify checks the request's
 * shape, recomputes the MAC over the same Payload text and compares it in fixed time, then checks
 * the request's age unless told the request was already accepted. Heartbeat and Fresh pair the
 * same way for liveness messages. Failed checks in these methods throw ModuleUpdateException with
 * a string code through Demand, except Fresh, which returns false.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenmeNo.ModuleUpdater;

public static partial class ModuleUpdateProtocol
{
    public const int Schema = 1;
    public const string Product = "FenmeNo.ModuleUpdater";
    public const string HelperVersion = "0.1.0";
    public const string DllName = "GizmoV3.Plugin.FenmeNo.dll";
    public const string ReleaseUrl = "https://plugin-updates.example/global/gizmo-api/v3/version.json";
    public const string DllUrl = "https://plugin-updates.example/global/gizmo-api/v3/GizmoV3.Plugin.FenmeNo.dll";
    /// <summary>
    /// Upper bound for the module download: 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    public const long MaxDllBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Read rejects metadata bodies longer than 16,384 bytes before any JSON parsing.
    /// </summary>
    public const int MaxMetadataBytes = 16 * 1024;
    /// <summary>
    /// Web defaults expect camelCase names, and case-sensitive matching with Disallow makes any
    /// misnamed or extra property a JsonException, which Read turns into UPDATE_METADATA_INVALID.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    private static readonly HashSet<string> States = new(StringComparer.Ordinal)
    {
        "requested", "downloading", "checking", "draining", "stopping", "replacing",
        "starting", "verifying", "succeeded", "rolling_back", "rolled_back", "failed", "recovery_required"
    };

    public static bool IsState(string state) => States.Contains(state);
    /// <summary>
    /// Four of the thirteen States count as terminal.
    /// </summary>
    public static bool IsTerminal(string state) => state is "succeeded" or "rolled_back" or "failed" or "recovery_required";
    public static bool IsPlatform(string value) => value is "windows-service" or "linux-docker";
    /// <summary>
    /// Three or four dot-separated parts, each either 0 or up to nine digits with no leading zero,
    /// so every part fits in an int and int.Parse in CompareVersion cannot overflow.
    /// </summary>
    [GeneratedRegex("^(0|[1-9]\\d{0,8})\\.(0|[1-9]\\d{0,8})\\.(0|[1-9]\\d{0,8})(?:\\.(0|[1-9]\\d{0,8}))?$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();
    /// <summary>
    /// Only lowercase hex is accepted, matching Convert.ToHexStringLower output, so an uppercase
    /// hash or MAC fails.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex HashPattern();
    public static bool ValidVersion(string? value) => value is not null && value.Length <= 40 && VersionPattern().IsMatch(value);
    public static bool ValidHash(string? value) => value is not null && HashPattern().IsMatch(value);
    public static int CompareVersion(string left, string right)
    {
        Demand(ValidVersion(left) && ValidVersion(right), "UPDATE_VERSION_INVALID");
        int[] first = [.. left.Split('.').Select(int.Parse).Concat([0, 0, 0, 0]).Take(4)];
        int[] second = [.. right.Split('.').Select(int.Parse).Concat([0, 0, 0, 0]).Take(4)];
        for (int index = 0; index < 4; index++)
        {
            if (first[index] != second[index]) return first[index].CompareTo(second[index]);
        }

        return 0;
    }
    public static void Demand(bool condition, string code)
    {
        if (!condition) throw new ModuleUpdateException(code);
    }
    private static byte[] Key(string? secretHex)
    {
        // The secret must be 64 lowercase hex characters, which gives a 32-byte HMAC key.
        Demand(ValidHash(secretHex), "UPDATE_ENROLLMENT_INVALID");
        return Convert.FromHexString(secretHex!);
    }
    private static string Sign(string? secret, string message)
    {
        return Convert.ToHexStringLower(HMACSHA256.HashData(Key(secret), System.Text.Encoding.UTF8.GetBytes(message)));
    }
    /// <summary>
    /// The format of actual is checked first, so a malformed MAC returns false instead of throwing
    /// from FromHexString. Both callers pass Sign output as expected. FixedTimeEquals keeps the
    /// comparison time independent of where the bytes differ.
    /// </summary>
    private static bool EqualMac(string? expected, string? actual) => ValidHash(actual) && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected!), Convert.FromHexString(actual!));
    /// <summary>
    /// The signed text is a version tag plus the fields in fixed order, joined by newlines. Numbers
    /// use the invariant culture and GUIDs use the hyphenated form, so both sides produce identical
    /// bytes. Mac is left out because it carries the signature itself.
    /// </summary>
    private static string Payload(ModuleUpdateRequest request)
    {
        return string.Join('\n',
            "fenmeno-plugin-update-v1",
            request.Schema.ToString(CultureInfo.InvariantCulture),
            request.Id.ToString("D"),
            request.EnrollmentId.ToString("D"),
            request.TargetVersion,
            request.Sha256,
            request.CreatedAtUnix.ToString(CultureInfo.InvariantCulture));
    }
    public static ModuleUpdateRequest Create(ModuleUpdaterEnrollment enrollment, Guid id, string version, string sha256, DateTimeOffset now)
    {
        Demand(enrollment.Schema == Schema && enrollment.Id != Guid.Empty && IsPlatform(enrollment.Platform) && ValidVersion(enrollment.HelperVersion)
            && id != Guid.Empty && ValidVersion(version) && ValidHash(sha256), "UPDATE_REQUEST_INVALID");
        // The request is built with an empty Mac so Payload can be computed, then copied with the
        // signature filled in.
        ModuleUpdateRequest source = new(Schema, id, enrollment.Id, version, sha256, now.ToUnixTimeSeconds(), "");
        return source with { Mac = Sign(enrollment.SecretHex, Payload(source)) };
    }
    public static void Verify(ModuleUpdateRequest request, ModuleUpdaterEnrollment enrollment, DateTimeOffset now, bool alreadyAccepted = false)
    {
        Demand(request.Schema == Schema
            && request.Id != Guid.Empty && request.EnrollmentId == enrollment.Id
            && ValidVersion(request.TargetVersion) && ValidHash(request.Sha256)
            && request.CreatedAtUnix > 0, "UPDATE_REQUEST_INVALID");
        // The MAC is checked before the time window, so a tampered old request reports an auth
        // error rather than an expired one.
        Demand(EqualMac(Sign(enrollment.SecretHex, Payload(request)), request.Mac), "UPDATE_REQUEST_AUTH_INVALID");
        // alreadyAccepted skips only the age check, so a request accepted earlier can be checked
        // again after its window has passed. Its signature is still checked.
        if (!alreadyAccepted)
        {
            // This allows 30 seconds ahead for clock skew and up to 600 seconds of age. With now
            // at 1000, CreatedAtUnix must lie between 400 and 1030.
            Demand(request.CreatedAtUnix <= now.ToUnixTimeSeconds() + 30
                && request.CreatedAtUnix >= now.ToUnixTimeSeconds() - 600, "UPDATE_REQUEST_EXPIRED");
        }
    }

    public static ModuleUpdaterHeartbeat Heartbeat(ModuleUpdaterEnrollment enrollment, DateTimeOffset now)
    {
        long timestamp = now.ToUnixTimeSeconds();
        // The signature always covers the helper's own HelperVersion constant.
        string payload = $"fenmeno-plugin-update-heartbeat-v1\n{enrollment.Id:D}\n{timestamp.ToString(CultureInfo.InvariantCulture)}\n{HelperVersion}";
        return new(enrollment.Id, timestamp, HelperVersion, Sign(enrollment.SecretHex, payload));
    }

    public static bool Fresh(ModuleUpdaterHeartbeat heartbeat, ModuleUpdaterEnrollment enrollment, DateTimeOffset now)
    {
        // A heartbeat is fresh for 60 seconds back and 30 ahead, so with now at 1000, AtUnix must
        // lie between 940 and 1030.
        if (heartbeat.EnrollmentId != enrollment.Id || !ValidVersion(heartbeat.HelperVersion)
            || heartbeat.AtUnix > now.ToUnixTimeSeconds() + 30 || heartbeat.AtUnix < now.ToUnixTimeSeconds() - 60) return false;
        string secret = enrollment.SecretHex;
        // Rebuilds, from the received fields, the exact payload format that Heartbeat signed.
        string payload = $"fenmeno-plugin-update-heartbeat-v1\n{heartbeat.EnrollmentId:D}\n{heartbeat.AtUnix.ToString(CultureInfo.InvariantCulture)}\n{heartbeat.HelperVersion}";
        return EqualMac(Sign(secret, payload), heartbeat.Mac);
    }

    public static T Read<T>(ReadOnlySpan<byte> bytes)
    {
        ModuleUpdateProtocol.Demand(bytes.Length is > 0 and <= MaxMetadataBytes, "UPDATE_METADATA_INVALID");
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes.ToArray());
            // A separate pass over the document rejects repeated property names at any depth
            // before deserializing, so one body cannot carry two values for the same field.
            ModuleUpdateProtocol.Demand(Unique(document.RootElement), "UPDATE_METADATA_INVALID");
            // A literal JSON null deserializes to null and is rejected too.
            return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new ModuleUpdateException("UPDATE_METADATA_INVALID");
        }
        catch (JsonException) { throw new ModuleUpdateException("UPDATE_METADATA_INVALID"); }
    }
    /// <summary>
    /// Recurses through objects and arrays. The ordinal comparison means names that differ only in
    /// case are not duplicates.
    /// </summary>
    private static bool Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject())
                if (!names.Add(property.Name) || !Unique(property.Value)) return false;
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in value.EnumerateArray()) if (!Unique(item)) return false;
        return true;
    }
}
