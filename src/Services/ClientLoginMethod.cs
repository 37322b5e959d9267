/*
 * Reads and writes the FenmeNo login method kept in a JSON client composition, whose allowed
 * values are "login", "mobile" and the default "both". Lookups of the FenmeNo section and its
 * LoginMethod key ignore case but reject more than one match. Read falls back to the default on
 * anything missing or unusable, while Apply throws instead; CanConfigure tries Apply on a copy to
 * tell these apart. SaveAsync takes the shared configuration lock from ClientServerTrust before
 * the read-modify-write in SaveUnderLockAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GizmoV3.Plugin.FenmeNo.Services;

public static class ClientLoginMethod
{
    public const string Default = "both";

    public static bool IsValid(string? method) =>
        method is "login" or "mobile" or Default;

    /// <summary>
    /// Only the exact name "Grafit" qualifies. The version is cut at the first space or '+', so
    /// "1.0.31+abc" parses as 1.0.31 and passes, while "1.0" has no build part, compares below
    /// 1.0.30 and fails.
    /// </summary>
    public static bool SupportsSkin(string? productVersion, string? productName)
    {
        if (!string.Equals(productName, "Grafit", StringComparison.Ordinal))
            return false;
        var version = productVersion?.Trim().Split([' ', '+'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return Version.TryParse(version, out var parsed) && parsed >= new Version(1, 0, 30);
    }

    public static JsonObject ParseComposition(string text)
    {
        // Comments and trailing commas are tolerated. A root that is not an object throws
        // InvalidDataException, while malformed text makes JsonNode.Parse throw its own exception.
        if (JsonNode.Parse(text, new JsonNodeOptions(), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) is not JsonObject composition)
            throw new InvalidDataException("Client composition must be an object.");
        return composition;
    }

    private static string? FindKey(JsonObject node, string name)
    {
        // Keys such as "fenmeno" and "FenmeNo" in one object both match, and this is treated as
        // ambiguous rather than resolved by picking one.
        var keys = node.Select(pair => pair.Key).Where(key => key.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (keys.Length > 1)
            throw new InvalidDataException("Ambiguous client composition setting.");
        return keys.FirstOrDefault();
    }

    public static string Read(JsonObject composition)
    {
        try
        {
            var fenmenoKey = FindKey(composition, "FenmeNo");
            // A section that is absent or not an object reads as the default.
            if (fenmenoKey is null || composition[fenmenoKey] is not JsonObject fenmeno)
                return Default;
            var methodKey = FindKey(fenmeno, "LoginMethod");
            return methodKey is not null && fenmeno[methodKey] is JsonValue value &&
                   value.TryGetValue<string>(out var method) && IsValid(method)
                ? method
                : Default;
        }
        catch (InvalidDataException)
        {
            return Default;
        }
    }

    public static async Task<string> ReadFileAsync(string path, CancellationToken cancellationToken = default) =>
        File.Exists(path) ? Read(ParseComposition(await File.ReadAllTextAsync(path, cancellationToken))) : Default;

    public static bool CanConfigure(JsonObject composition)
    {
        try
        {
            // Apply runs on a deep clone, so the check leaves the caller's composition unchanged;
            // it fails when the FenmeNo entry is not an object or a key is ambiguous.
            Apply((JsonObject)composition.DeepClone(), Read(composition));
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    public static void Apply(JsonObject composition, string method)
    {
        if (!IsValid(method))
            throw new ArgumentException("Invalid client login method.", nameof(method));
        // An existing key keeps its original casing. A missing key is added as "FenmeNo".
        var fenmenoKey = FindKey(composition, "FenmeNo") ?? "FenmeNo";
        // A JSON null counts as absent and gets a fresh object.
        var fenmeno = composition[fenmenoKey] is null
            ? new JsonObject()
            : composition[fenmenoKey] as JsonObject ?? throw new InvalidDataException("FenmeNo client composition must be an object.");
        var methodKey = FindKey(fenmeno, "LoginMethod") ?? "LoginMethod";
        fenmeno[methodKey] = method;
        // An existing section was changed in place; only a new one must be attached.
        if (composition[fenmenoKey] is null)
            composition[fenmenoKey] = fenmeno;
    }

    public static async Task SaveAsync(string path, string method, CancellationToken cancellationToken = default)
    {
        if (!IsValid(method))
            throw new ArgumentException("Invalid client login method.", nameof(method));
        // The lease is disposed when the method ends, releasing the lock after the write.
        using var lease = await ClientServerTrust.LockConfigurationAsync(cancellationToken);
        await SaveUnderLockAsync(path, method, cancellationToken);
    }

    internal static async Task SaveUnderLockAsync(string path, string method, CancellationToken cancellationToken = default)
    {
        if (!IsValid(method))
            throw new ArgumentException("Invalid client login method.", nameof(method));
        // Unlike ReadFileAsync, this needs the file to exist already; callers must already hold
        // the configuration lock.
        var composition = ParseComposition(await File.ReadAllTextAsync(path, cancellationToken));
        Apply(composition, method);
        await ClientServerTrust.WriteConfigurationAsync(path, composition, cancellationToken);
    }
}
