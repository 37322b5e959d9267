/*
 * Fetches one branch's map from a single configured endpoint with a signed POST, then rebuilds it
 * into a new JSON object that holds only checked fields. ReadAsync resolves the endpoint, signs
 * the branch-id body, reads at most MaximumResponseBytes within a 10-second limit, parses the
 * reply and hands the tree to Filter. Filter checks the root, copies each item through a fixed
 * field allowlist with numeric ranges, and drops PC items and tile cells whose host ids are not in
 * the given set. Raster checks the background image. Every rejection surfaces as
 * ClubMapUnavailableException with a short code.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GizmoV3.Plugin.FenmeNo.Webhook;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>Reads the current FenmeNo map definition and filters it to the PCs synchronized to each branch.</summary>
public sealed class ClubMapReader : IDisposable
{
    /// <summary>
    /// Accepts hex colours of 3 to 8 digits, rgb/hsl forms (optionally with a) limited to digits
    /// and a few punctuation characters, a bare word of letters, or one of five named CSS
    /// variables. The 50 ms timeout bounds the time spent on each match.
    /// </summary>
    private static readonly Regex Color = new("^(#[0-9a-f]{3,8}|(?:rgb|hsl)a?\\([0-9.,%\\s/+-]+\\)|[a-z]+|var\\(--(?:primary|secondary|border|foreground|background)\\))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// This limit of 4,194,304 bytes is checked against Content-Length and again while streaming,
    /// because the header can be absent.
    /// </summary>
    public const int MaximumResponseBytes = 4 * 1024 * 1024;
    /// <summary>
    /// The endpoint list is fetched again on every read, so changes to the configuration apply to
    /// the next call.
    /// </summary>
    private readonly HttpClient _http; private readonly Func<IReadOnlyList<ClubMapReadEndpoint>> _endpoints;
    internal ClubMapReader(HttpClient http, Func<IReadOnlyList<ClubMapReadEndpoint>> endpoints) { _http = http; _endpoints = endpoints; }

    public async Task<JsonObject> ReadAsync(int branchId, IReadOnlySet<int> hostIds, CancellationToken cancellationToken)
    {
        // A branchId of 0 or below, or more than 2048 hosts, is rejected before any network work.
        if (branchId < 1 || hostIds.Count > 2048) throw new ArgumentException("Invalid branch scope");
        var endpoints = _endpoints();
        // Exactly one endpoint must be configured. None gives map_connection_unavailable and two
        // or more give map_connection_ambiguous; the code never picks one of several.
        if (endpoints.Count != 1)
            throw new ClubMapUnavailableException(endpoints.Count == 0 ? "map_connection_unavailable" : "map_connection_ambiguous");
        var endpoint = endpoints[0];
        // The linked token cancels when the caller cancels, when the endpoint lifetime ends, or
        // when the 10-second timer set on the next line fires.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, endpoint.Lifetime);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        // The signed string and the sent body are the same instance, so the signature covers the
        // exact bytes sent; for branch 7 the body is {"branchId":7}.
        var body = "{\"branchId\":" + branchId.ToString(CultureInfo.InvariantCulture) + "}";
        // The timestamp (Unix seconds) and the nonce (32 hex characters, no dashes) are both
        // passed to the signer along with the body.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.TryAddWithoutValidation("X-FenmeNo-Key", endpoint.Token.KeyId);
        request.Headers.TryAddWithoutValidation("X-FenmeNo-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-FenmeNo-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-FenmeNo-Signature", "sha256=" + endpoint.Token.SignMapRead(timestamp, nonce, body));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the status and content
            // headers are checked before any body is buffered.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Only 200 is accepted; any other status, including other 2xx codes, maps to
            // map_upstream_unavailable.
            if (response.StatusCode != HttpStatusCode.OK) throw new ClubMapUnavailableException("map_upstream_unavailable");
            // MediaType leaves out parameters, so a charset suffix passes. A missing
            // Content-Length makes the comparison false, and the read loop then enforces the
            // limit.
            if (response.Content.Headers.ContentType?.MediaType != "application/json" || response.Content.Headers.ContentLength > MaximumResponseBytes)
                throw new ClubMapUnavailableException("map_response_invalid");
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var output = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read; while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // The check runs before writing, so the buffer never exceeds the limit: with
                // 4,190,000 bytes held, a further 16,384 bytes throws.
                if (output.Length + read > MaximumResponseBytes) throw new ClubMapUnavailableException("map_response_too_large");
                output.Write(buffer, 0, read);
            }
            // GetBuffer avoids a copy, and the span is cut to Length because the buffer capacity
            // can exceed the written bytes. A body of literal null parses to null, which Filter
            // rejects as not an object.
            var node = JsonNode.Parse(output.GetBuffer().AsSpan(0, checked((int)output.Length)), null, new JsonDocumentOptions { MaxDepth = 32 });
            return Filter(node!, branchId, hostIds);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new ClubMapUnavailableException("map_read_timeout"); }
        catch (HttpRequestException) { throw new ClubMapUnavailableException("map_upstream_unavailable"); }
        catch (JsonException) { throw new ClubMapUnavailableException("map_response_invalid"); }
    }

    internal static JsonObject Filter(JsonNode response, int branchId, IReadOnlySet<int> hosts)
    {
        // Integer yields null for missing or non-integer values, so both fields must be exactly
        // present. The echoed branchId must match the requested one.
        if (response is not JsonObject root || Integer(root["schemaVersion"]) != 1 || Integer(root["branchId"]) != branchId)
            throw new ClubMapUnavailableException("map_response_invalid");
        var status = String(root["mapStatus"]);
        // The not_configured status is accepted only when map is absent or JSON null; the reply is
        // then a skeleton with no items.
        if (status == "not_configured" && root["map"] == null)
            return new JsonObject { ["schemaVersion"] = 1, ["branchId"] = branchId, ["mapStatus"] = status, ["map"] = null };
        if (status != "ready" || root["map"] is not JsonObject map) throw new ClubMapUnavailableException("map_response_invalid");
        var type = String(map["type"]);
        if (type is not ("free" or "tile") || map["items"] is not JsonArray source || source.Count > 1000)
            throw new ClubMapUnavailableException("map_response_invalid");
        // The background is resolved before the items because image items are dropped when no
        // background exists.
        string? background = Raster(map["imageUrl"]);
        JsonArray items = [];
        foreach (var node in source)
        {
            if (node is not JsonObject item) throw new ClubMapUnavailableException("map_response_invalid");
            var itemType = String(item["type"]);
            if (itemType is not ("pc" or "block" or "shape" or "image" or "zone" or "text" or "line" or "wall" or "circle" or "marker" or "arc"))
                throw new ClubMapUnavailableException("map_response_invalid");
            if (itemType == "pc")
            {
                var hostId = Integer(item["id"]);
                // A PC whose id is not an integer, or is not in the host set, is skipped silently
                // rather than rejected.
                if (hostId is not { } id || !hosts.Contains(id)) continue;
            }
            // Remote image content is forwarded as an immutable data: URL. Never fetch its reference.
            if (itemType == "image" && background == null) continue;
            // Non-PC items need a string id of 1 to 100 characters, so a block with a numeric id
            // rejects the whole map.
            if (itemType != "pc" && (String(item["id"]) is not { Length: >= 1 and <= 100 }))
                throw new ClubMapUnavailableException("map_response_invalid");
            // Explicit allowlist: map JSON is never forwarded wholesale into the public contract.
            var clean = new JsonObject { ["type"] = itemType, ["id"] = item["id"]?.DeepClone() };
            // Each listed field is copied only when present. A value that is present but out of
            // range rejects the response instead of being clamped: rotate 400 throws.
            foreach (var (key, min, max) in new[] { ("x", -20000d, 20000d), ("y", -20000d, 20000d),
                ("w", 0d, 2000d), ("h", 0d, 2000d), ("rotate", -360d, 360d), ("borderWidth", 0d, 40d),
                ("fontSize", 1d, 100d), ("bgOpacity", 0d, 1d), ("zLayer", 0d, 100d),
                ("opacity", 0d, 1d) })
                if (item[key] != null) clean[key] = Bounded(item[key], min, max);
            // A label that is not a string or is over 300 characters is omitted, not rejected.
            var label = String(item["label"]); if (label is { Length: <= 300 }) clean["label"] = label;
            foreach (var key in new[] { "bg", "color", "borderColor" })
            {
                var value = String(item[key]);
                // Colours that fail the length or pattern check are omitted silently.
                if (value is { Length: > 0 and <= 100 } && Color.IsMatch(value)) clean[key] = value;
            }
            var icon = String(item["icon"]); if (icon is "door" or "exit" or "sofa" or "cash" or "wc" or "tv" or "camera" or "power") clean["icon"] = icon;
            var align = String(item["textAlign"]); if (align is "left" or "center" or "right") clean["textAlign"] = align;
            var vert = String(item["textVertAlign"]); if (vert is "top" or "center" or "bottom") clean["textVertAlign"] = vert;
            // All four corners are required once br is an object; a missing corner reaches Bounded
            // as null and throws.
            if (item["br"] is JsonObject br)
                clean["br"] = new JsonObject { ["tl"] = Bounded(br["tl"], 0d, 1000d), ["tr"] = Bounded(br["tr"], 0d, 1000d),
                    ["br"] = Bounded(br["br"], 0d, 1000d), ["bl"] = Bounded(br["bl"], 0d, 1000d) };
            // Ambient returns null for anything invalid, so a bad ambient block is omitted.
            var ambient = Ambient(item["ambient"]);
            if (ambient != null) clean["ambient"] = ambient;
            items.Add(clean);
        }
        JsonObject? tile = null;
        if (map["tileMap"] is JsonObject sourceTile)
        {
            // Both dimensions must be from 1 to 200, and the cell count may not exceed 40,000 (200
            // × 200).
            var cols = Integer(sourceTile["cols"]); var rows = Integer(sourceTile["rows"]);
            if (cols is not (>= 1 and <= 200) || rows is not (>= 1 and <= 200)
                || sourceTile["cells"] is not JsonObject sourceCells || sourceCells.Count > 40000)
                throw new ClubMapUnavailableException("map_response_invalid");
            JsonObject cells = [];
            foreach (var (key, value) in sourceCells)
            {
                // Keys are "column,row". NumberStyles.None rejects signs and spaces, so "-1,2" is
                // skipped. With 10 columns, "3,5" is kept and "10,0" is skipped as out of range.
                var parts = key.Split(',');
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var column)
                    || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var row)
                    || column < 0 || column >= cols || row < 0 || row >= rows) continue;
                // Only synchronized PC ids leave the server; any other payload is filtered out.
                if (Integer(value) is { } hostId && hosts.Contains(hostId)) cells[key] = hostId;
            }
            // The grid size is kept even when every cell has been filtered out.
            tile = new JsonObject { ["cols"] = cols, ["rows"] = rows, ["cells"] = cells };
            var tileAmbient = Ambient(sourceTile["ambient"]);
            if (tileAmbient != null) tile["ambient"] = tileAmbient;
        }
        // A tile map is required for type tile; a free map may also carry one, and it is kept.
        if (String(map["type"]) == "tile" && tile == null) throw new ClubMapUnavailableException("map_response_invalid");
        var updatedAt = String(map["updatedAt"]);
        // updatedAt is optional, but when present it must parse and be at most 64 characters.
        if (updatedAt != null && (!DateTimeOffset.TryParse(updatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _) || updatedAt.Length > 64))
            throw new ClubMapUnavailableException("map_response_invalid");
        // canvasWidthPx, canvasHeightPx and blockBorderRadiusPx are required: Bounded throws when
        // any is missing.
        return new JsonObject
        {
            ["schemaVersion"] = 1, ["branchId"] = branchId, ["mapStatus"] = status,
            ["map"] = new JsonObject
            {
                ["type"] = String(map["type"]), ["items"] = items, ["tileMap"] = tile,
                ["canvasWidthPx"] = Bounded(map["canvasWidthPx"], 100, 10000),
                ["canvasHeightPx"] = Bounded(map["canvasHeightPx"], 100, 10000),
                ["blockBorderRadiusPx"] = Bounded(map["blockBorderRadiusPx"], 0, 1000),
                ["imageUrl"] = background, ["updatedAt"] = updatedAt
            }
        };
    }

    // Round-trips through the TV ambient model so that unknown keys are not forwarded.
    private static JsonNode? Ambient(JsonNode? node)
    {
        if (node is not JsonObject) return null;
        try
        {
            // A deserialization error returns null, so a malformed block is dropped instead of
            // failing the map.
            var value = JsonSerializer.Deserialize<TvAmbient>(node);
            return TvAmbient.IsValid(value) ? JsonSerializer.SerializeToNode(value) : null;
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Only JSON numbers that fit an int count: 3.5 and "3" both give null.
    /// </summary>
    private static int? Integer(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;
    private static string? String(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// Never clamps: a missing, non-numeric, infinite or out-of-range value throws.
    /// </summary>
    private static double Bounded(JsonNode? node, double minimum, double maximum)
    {
        if (node is not JsonValue value || !value.TryGetValue<double>(out var number)
            || !double.IsFinite(number) || number < minimum || number > maximum)
            throw new ClubMapUnavailableException("map_response_invalid");
        return number;
    }
    private static string? Raster(JsonNode? node)
    {
        // An absent or JSON-null imageUrl means no background. An empty string fails later because
        // it has no comma.
        if (node == null) return null;
        // The character limit fits the 2,097,152-byte cap: 2,796,204 base64 characters plus a
        // prefix of at most 23.
        var value = String(node); if (value is not { Length: <= 2_800_000 }) throw new ClubMapUnavailableException("map_response_invalid");
        var separator = value.IndexOf(',');
        // The text before the first comma must exactly match one of four prefixes, compared
        // case-sensitively.
        if (separator < 0 || value[..separator] is not ("data:image/png;base64" or "data:image/jpeg;base64" or "data:image/webp;base64" or "data:image/gif;base64"))
            throw new ClubMapUnavailableException("map_response_invalid");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(value[(separator + 1)..]); } catch (FormatException) { throw new ClubMapUnavailableException("map_response_invalid"); }
        // Re-encoding must reproduce the payload exactly, which rejects whitespace and
        // non-canonical padding. The leading bytes must fit the declared type, and the final
        // branch handles webp because the prefix check allows only four types.
        var canonical = bytes.Length <= 2097152
            && Convert.ToBase64String(bytes) == value[(separator + 1)..]
            && (value.StartsWith("data:image/png;", StringComparison.Ordinal) ? bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
                : value.StartsWith("data:image/jpeg;", StringComparison.Ordinal) ? bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })
                : value.StartsWith("data:image/gif;", StringComparison.Ordinal) ? bytes.AsSpan().StartsWith("GIF87a"u8) || bytes.AsSpan().StartsWith("GIF89a"u8)
                : bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP");
        if (!canonical) throw new ClubMapUnavailableException("map_response_invalid");
        return value;
    }

    /// <summary>
    /// Disposing the reader disposes the HttpClient it was given, so the reader owns that client.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>The club map cannot be read now; Code is the error code the API answers with.</summary>
public sealed class ClubMapUnavailableException(string code) : Exception(code)
{
    /// <summary>
    /// Code is the same string as the exception message.
    /// </summary>
    public string Code { get; } = code;
}
