using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Services;
using static GizmoV3.Plugin.FenmeNo.Tests.TaskbarTests;

namespace GizmoV3.Plugin.FenmeNo.Tests;

[Collection(nameof(HostCollection))]
public sealed class GameMediaTests(HostFixture host)
{
    private const string Media = "/api/fenmeno/game-media";
    private const string Client = "/api/fenmeno/client/game-media";

    /// <summary>The PNG signature and header the store reads: width and height, nothing more.</summary>
    private static byte[] Png(int width, int height)
    {
        // 33 bytes: the 16 fixed bytes, width at 16 and height at 20 big-endian, two set bytes at
        // 24 and 25, and zeros for the rest.
        var png = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(png, 0);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        png[24] = 8;
        png[25] = 2;
        return png;
    }

    /// <summary>
    /// Every upload starts from the current revision; begin names size and SHA-256, one chunk at
    /// offset 0 carries the whole file, and commit returns the new manifest.
    /// </summary>
    private static async Task<JsonElement> UploadAsync(HttpClient api, int applicationId, byte[] png)
    {
        var revision = (await Ok(api.GetAsync(Media))).GetProperty("revision").GetString();
        var uploadId = (await Ok(api.PostAsJsonAsync(Media + "/uploads/begin", new { applicationId, fileName = "cover.png",
            contentType = "image/png", bytes = png.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(png)), revision })))
            .GetProperty("uploadId").GetString();
        await Ok(api.PostAsJsonAsync(Media + "/uploads/chunk", new { uploadId, offset = 0, data = Convert.ToBase64String(png) }));
        return await Ok(api.PostAsJsonAsync(Media + "/uploads/commit", new { uploadId }));
    }

    private static JsonElement? Item(JsonElement manifest, int applicationId)
        => manifest.GetProperty("items").EnumerateArray().Cast<JsonElement?>().SingleOrDefault(item => item!.Value.GetProperty("applicationId").GetInt32() == applicationId);

    [Fact]
    public async Task AdminUploadsPreviewsPlacesAndRemovesMediaOfClientGames()
    {
        var api = Api(host);
        // Only client games are listed, by title; application 4 is not one, so begin for it is
        // 404.
        var games = (await Ok(api.GetAsync(Media))).GetProperty("games").EnumerateArray().Select(game => game.GetProperty("title").GetString());
        Assert.Equal(["Chess", "Counter-Strike 2", "Dota 2"], games);
        var png = Png(4, 3);
        var manifest = await UploadAsync(api, 3, png);
        // The asset id is the lowercase hex SHA-256 of the bytes plus the extension, so identical
        // files get the same id.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(png)) + ".png", Item(manifest, 3)!.Value.GetProperty("assetId").GetString());
        var preview = await Ok(api.GetAsync(Media + "/preview/3"));
        Assert.Equal(png, preview.GetProperty("data").GetBytesFromBase64());
        // Each change passes the revision returned by the step before it.
        var placed = await Ok(api.PostAsJsonAsync(Media + "/item", new { applicationId = 3, revision = manifest.GetProperty("revision").GetString(), fit = "contain", positionX = 10, positionY = 90 }));
        Assert.Equal("contain", Item(placed, 3)!.Value.GetProperty("fit").GetString());
        // remove = true drops the game's item from the manifest.
        var removed = await Ok(api.PostAsJsonAsync(Media + "/item", new { applicationId = 3, revision = placed.GetProperty("revision").GetString(), fit = "contain", positionX = 10, positionY = 90, remove = true }));
        Assert.Null(Item(removed, 3));
        using var notClientGame = await api.PostAsJsonAsync(Media + "/uploads/begin", new { applicationId = 4, fileName = "cover.png",
            contentType = "image/png", bytes = png.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(png)), revision = removed.GetProperty("revision").GetString() });
        Assert.Equal(HttpStatusCode.NotFound, notClientGame.StatusCode);
    }

    [Fact]
    public async Task PlayersGetTheMediaOfTheirSessionHostGroup()
    {
        var api = Api(host);
        var png = Png(8, 6);
        // Games 2 and 1 get the same PNG and so the same asset id.
        await UploadAsync(api, 2, png);
        var asset = Item(await UploadAsync(api, 1, png), 1)!.Value.GetProperty("assetId").GetString();
        async Task<int[]> Games(HttpClient player) => (await Ok(player.GetAsync(Client))).GetProperty("items").EnumerateArray().Select(item => item.GetProperty("applicationId").GetInt32()).ToArray();
        var alice = host.As("Bearer", "alice-token");
        // alice's session host group sees game 1 but not 2; bob's sees 2.
        var hall = await Games(alice);
        Assert.Contains(1, hall);
        Assert.DoesNotContain(2, hall);
        Assert.Contains(2, await Games(host.As("Bearer", "bob-token")));
        // A range of 0 to 7 is inclusive, so the 206 body is the first 8 bytes.
        using var range = new HttpRequestMessage(HttpMethod.Get, Client + "/assets/" + asset) { Headers = { Range = new RangeHeaderValue(0, 7) } };
        using var part = await alice.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(png[..8], await part.Content.ReadAsByteArrayAsync());
        Assert.Equal(png, await alice.GetByteArrayAsync(Client + "/assets/" + asset));
        using var anonymous = await host.CreateClient().GetAsync(Client);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        // erin authenticates but has no session, so the 401 carries
        // game_media_session_unavailable.
        using var noSession = await host.As("Basic", "erin:erin").GetAsync(Client);
        Assert.Equal(HttpStatusCode.Unauthorized, noSession.StatusCode);
        Assert.Contains("game_media_session_unavailable", await noSession.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Cases: wrong hash, PNG bytes sent as JPEG, zero width, a folder in the name, a GIF, a
    /// declared size one byte larger than sent, and a stale revision.
    /// </summary>
    [Theory]
    [InlineData("cover.png", "image/png", 4, 0, true, "empty", "game_media_checksum_mismatch")]
    [InlineData("cover.jpg", "image/jpeg", 4, 0, false, "empty", "game_media_type_mismatch")]
    [InlineData("cover.png", "image/png", 0, 0, false, "empty", "game_media_image_dimensions")]
    [InlineData("art/cover.png", "image/png", 4, 0, false, "empty", "game_media_file_invalid")]
    [InlineData("cover.gif", "image/gif", 4, 0, false, "empty", "game_media_file_invalid")]
    [InlineData("cover.png", "image/png", 4, 1, false, "empty", "game_media_upload_incomplete")]
    [InlineData("cover.png", "image/png", 4, 0, false, "0123456789abcdef0123456789abcdef", "game_media_revision_conflict")]
    public async Task UploadIsRefused(string fileName, string contentType, int width, int extraBytes, bool wrongSha, string revision, string code)
    {
        // Each case uses its own store in a temporary folder, apart from the host's.
        var folder = Directory.CreateTempSubdirectory("fenmeno-media-");
        var store = new GameMediaStore(folder.FullName);
        var png = Png(width, 3);
        var sha = wrongSha ? new string('0', 64) : Convert.ToHexStringLower(SHA256.HashData(png));
        var problem = await Assert.ThrowsAsync<GameMediaException>(async () =>
        {
            // Any of begin, chunk or commit may throw the expected code, so all three run inside
            // the assertion.
            var id = JsonSerializer.SerializeToElement(await store.BeginAsync(new(1, fileName, contentType, png.Length + extraBytes, sha, revision)))
                .GetProperty("uploadId").GetString()!;
            await store.ChunkAsync(id, 0, Convert.ToBase64String(png));
            await store.CommitAsync(id);
        });
        Assert.Equal(code, problem.Code);
        folder.Delete(true);
    }
}
