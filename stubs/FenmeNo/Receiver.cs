// Stand-in for FenmeNo's webhook receiver and club-map read endpoint.
// POST /webhook checks X-FenmeNo-Key and X-FenmeNo-Signature (HMAC-SHA256 of "timestamp.body"
// under the secret of the token in Webhook:Token), keeps each signed delivery with the status it
// answered, and GET /received lists them. POST /received/refuse makes it answer 422 to signed
// deliveries, DELETE /received/refuse accept them again.
// POST /webhook/club-map checks the map-read signature and answers with maps/<branchId>.json, or
// with a "not_configured" map for a branch that has no file.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FenmeNoCloud;

public static class Receiver
{
    public static void MapReceiver(this WebApplication app)
    {
        // The token is ggwh_{key id}_{secret}; the key id ends at the first underscore.
        var token = app.Configuration["Webhook:Token"] ?? "";
        var parts = token.StartsWith("ggwh_", StringComparison.Ordinal) ? token[5..].Split('_', 2) : [];
        var keyId = parts.Length == 2 ? parts[0] : "";
        var secret = Encoding.UTF8.GetBytes(parts.Length == 2 ? parts[1] : "");
        var received = new ConcurrentQueue<JsonObject>();
        var refuse = false;

        app.MapPost("/webhook", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            var timestamp = request.Headers["X-FenmeNo-Timestamp"].ToString();
            if (!Signed(request, keyId, secret, timestamp + "." + body)) return Results.Json(new { error = "bad_signature" }, statusCode: 401);
            var status = refuse ? 422 : 200;
            received.Enqueue(new JsonObject
            {
                ["receivedAt"] = DateTimeOffset.UtcNow, ["status"] = status, ["timestamp"] = timestamp, ["body"] = JsonNode.Parse(body),
            });
            return status == 200 ? Results.Ok(new { status = "ok" }) : Results.Json(new { error = "refused" }, statusCode: status);
        });
        app.MapGet("/received", () => Results.Ok(received.ToArray()));
        app.MapPost("/received/refuse", () => { refuse = true; return Results.Ok(new { refuse }); });
        app.MapDelete("/received/refuse", () => { refuse = false; return Results.Ok(new { refuse }); });

        app.MapPost("/webhook/club-map", async (HttpRequest request, IWebHostEnvironment environment) =>
        {
            var body = await ReadAsync(request);
            var headers = request.Headers;
            if (!Signed(request, keyId, secret, "fenmeno.club-map.read.v1\n" + headers["X-FenmeNo-Timestamp"] + "\n" + headers["X-FenmeNo-Nonce"] + "\n" + body))
                return Results.Json(new { error = "bad_signature" }, statusCode: 401);
            var branchId = (int?)JsonNode.Parse(body)?["branchId"] ?? 0;
            var file = Path.Combine(environment.ContentRootPath, "maps", branchId + ".json");
            return File.Exists(file)
                ? Results.Text(await File.ReadAllTextAsync(file), "application/json")
                : Results.Json(new { schemaVersion = 1, branchId, mapStatus = "not_configured", map = (object?)null });
        });
    }

    private static async Task<string> ReadAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static bool Signed(HttpRequest request, string keyId, byte[] secret, string input)
    {
        var expected = "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(input)));
        return keyId.Length > 0 && request.Headers["X-FenmeNo-Key"] == keyId
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(request.Headers["X-FenmeNo-Signature"].ToString()));
    }
}
