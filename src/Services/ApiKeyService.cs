/*
 * Keeps one API key per process, read from the JSON file at PathHelper.ApiKeyPath or generated and
 * written there when it is absent or unreadable, and reuses the in-memory copy on later calls.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GizmoV3.Plugin.FenmeNo.Helpers;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>API key helper; concurrent handlers must share an already persisted key.</summary>
public static class ApiKeyService
{
    private static readonly object _lock = new();
    private static string? _cache;

    public static string GetOrCreate()
    {
        // Fast path without the lock. The second check inside the lock stops two first callers
        // from each generating and saving a different key.
        if (_cache != null) return _cache;
        lock (_lock)
        {
            if (_cache != null) return _cache;
            _cache = TryReadKey() ?? CreateAndSave();
            return _cache;
        }
    }

    public static string Regenerate()
    {
        lock (_lock)
        {
            _cache = CreateAndSave();
            return _cache;
        }
    }

    private static string CreateAndSave()
    {
        // 32 random bytes become 64 lowercase hex characters. They are written to the file,
        // replacing any earlier content, before being returned.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLower();
        var json = new JsonObject { ["ApiKey"] = key }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(PathHelper.ApiKeyPath, json);
        return key;
    }

    private static string? TryReadKey()
    {
        // A missing file, invalid JSON, a missing or empty ApiKey value, or any exception yields
        // null, so the caller creates and saves a new key.
        try
        {
            var path = PathHelper.ApiKeyPath;
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            var obj = JsonNode.Parse(json);
            var key = obj?["ApiKey"]?.GetValue<string>();
            return string.IsNullOrEmpty(key) ? null : key;
        }
        catch { return null; }
    }
}
