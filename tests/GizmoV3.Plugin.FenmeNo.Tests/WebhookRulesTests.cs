/*
 * Checks the webhook rules without a host. It parses tokens, compares each signature form with an
 * HMAC computed here, drives the spool through its budgets and its quarantine-to-acknowledgement
 * path, and steps the settings probe through its states. xUnit builds a new instance for each
 * test, so each test gets its own temp folder, removed in Dispose. Spools built in different tests
 * therefore never see each other's files. Hmac recomputes the expected values with HMACSHA256 and
 * the shared Secret, so the token's output is checked against the primitive and not against
 * itself.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Gizmo.Web.Api.Messaging;
using Gizmo.Web.Api.Models;
using GizmoV3.Plugin.FenmeNo.Webhook;
using Microsoft.Extensions.Logging.Abstractions;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>The rules the webhook jobs rest on: the token and its signatures, spool admission and quarantine, the settings probe.</summary>
public sealed class WebhookRulesTests : IDisposable
{
    /// <summary>
    /// Long enough to parse as a token secret, unlike the "short" secret in the parsing cases.
    /// </summary>
    private const string Secret = "0123456789abcdefghijXYZ";
    private readonly string folder = Directory.CreateTempSubdirectory("fenmeno-webhook-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Keyed by the UTF-8 bytes of Secret. The result is lowercase hex, the form the token's
    /// signatures are compared in.
    /// </summary>
    private static string Hmac(string input) => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(input)));

    /// <summary>
    /// Turns snapshot objects into a JsonElement, so their properties can be read by name.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// A token is ggwh_, a key id, _, then the secret. A further _tail still parses to key abc. A
    /// wrong prefix, an empty key id or secret, a hyphen in the key id, or a short secret each
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("ggwh_abc_" + Secret, "abc")]
    [InlineData("ggwh_abc_" + Secret + "_tail", "abc")]
    [InlineData("", null)]
    [InlineData("gw_abc_" + Secret, null)]
    [InlineData("ggwh__" + Secret, null)]
    [InlineData("ggwh_abc_", null)]
    [InlineData("ggwh_a-c_" + Secret, null)]
    [InlineData("ggwh_abc_short", null)]
    public void TokenParsesOnlyWholeTokens(string text, string? keyId)
    {
        // A parse succeeds exactly when a key id is expected. On failure the token is null and an
        // error is set, and on success the error stays null.
        Assert.Equal(keyId != null, WebhookToken.TryParse(text, out var token, out var error));
        Assert.Equal(keyId, token?.KeyId);
        Assert.Equal(keyId == null, error != null);
    }

    [Fact]
    public void SignaturesAreHmacsOfTheirOwnInputs()
    {
        WebhookToken.TryParse("ggwh_abc_" + Secret, out var token, out _);
        var nonce = new string('a', 64);
        var mapNonce = new string('b', 32);
        // Batch signatures are the HMAC of timestamp, a dot, then the body.
        Assert.Equal(Hmac("1700000000.{}"), token!.Sign("1700000000", "{}"));
        Assert.Equal(Hmac("fenmeno.network-address-proof.v1." + nonce), token.SignAddressProof(nonce));
        // A map read signs prefix, timestamp, nonce and body joined by newlines.
        Assert.Equal(Hmac("fenmeno.club-map.read.v1\n17\n" + mapNonce + "\n{}"), token.SignMapRead("17", mapNonce, "{}"));
        // An uppercase nonce, a timestamp with a sign, and a 64-character nonce where map reads
        // take the 32-character one are each refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => token.SignAddressProof(nonce.ToUpperInvariant()));
        Assert.Throws<ArgumentException>(() => token.SignMapRead("+17", mapNonce, "{}"));
        Assert.Throws<ArgumentException>(() => token.SignMapRead("17", nonce, "{}"));
    }

    /// <summary>
    /// Each case breaks one budget for the 7-byte event {"a":1}. A max of 0 events breaks the event
    /// budget, and a 6-byte storage limit breaks the storage budget. Free space only 6 bytes above
    /// the fifth constructor argument's 1_000_000 reaches the disk reserve. A free-space callback
    /// that returns null gives free_disk_space_unknown.
    /// </summary>
    [Theory]
    [InlineData(0, 1_000_000, 2_000_000L, "event_budget_exhausted")]
    [InlineData(10, 6, 2_000_000L, "storage_budget_exhausted")]
    [InlineData(10, 1_000_000, 1_000_006L, "disk_reserve_reached")]
    [InlineData(10, 1_000_000, null, "free_disk_space_unknown")]
    public void SpoolRefusesEventsPastItsBudgetsAndCountsThemAsAGap(int maxEvents, long maxBytes, long? free, string error)
    {
        var spool = new WebhookSpool(Path.Combine(folder, "spool"), NullLogger.Instance, maxBytes, maxEvents, 1_000_000, () => free);
        // A refused event returns false instead of throwing.
        Assert.False(spool.Enqueue("""{"a":1}"""));
        var storage = Json(spool.StorageSnapshot());
        Assert.Equal(error, storage.GetProperty("error").GetString());
        Assert.Equal(1, spool.Rejected);
        // Any refusal marks the spool as needing reconciliation.
        Assert.True(spool.RequiresReconciliation);
        // A fresh spool on the same folder still reads 1 rejected event, so the count is kept on
        // disk.
        Assert.Equal(1, new WebhookSpool(Path.Combine(folder, "spool"), NullLogger.Instance).Rejected);
    }

    [Fact]
    public async Task QuarantineHoldsTheGapUntilVerifiedArchiveAndExactAcknowledgement()
    {
        // Unlimited free space, so the disk check never blocks these events.
        var spool = new WebhookSpool(Path.Combine(folder, "spool"), NullLogger.Instance, freeBytes: () => long.MaxValue);
        spool.Enqueue("""{"n":1}""");
        spool.Enqueue("""{"n":2}""");
        // An unreadable file placed among the spool's files.
        File.WriteAllText(Path.Combine(folder, "spool", "00000000000000000001-000001.json"), "not json");
        var taken = spool.Take(10);
        // Take skips the unreadable file and returns only the two valid events, in the order they
        // were queued.
        Assert.Equal(["""{"n":1}""", """{"n":2}"""], taken.Select(i => i.Json));
        Assert.Equal(1, spool.MoveToQuarantine(taken.Take(1)));
        // After one event moves to quarantine, Rejected stands at 2.
        Assert.Equal(2, spool.Rejected);
        // Acknowledging is refused while quarantined items are not yet archived.
        Assert.False(spool.AcknowledgeReconciliation(2));

        using var zip = new MemoryStream();
        await spool.ExportQuarantineAsync(zip, default);
        // The exported zip holds receipt.json, which lists both rejected items.
        var receipt = JsonSerializer.Deserialize<WebhookSpool.ArchiveReceipt>(new System.IO.Compression.ZipArchive(zip).GetEntry("receipt.json")!.Open())!;
        Assert.Equal(2, receipt.Items.Count);
        // Gives the second item an all-zero hash. One item archives and the one whose hash does
        // not match stays, so acknowledgement is still refused.
        var tampered = receipt with { Items = [receipt.Items[0], receipt.Items[1] with { Sha256 = new string('0', 64) }] };
        Assert.Equal((1, 1), spool.ArchiveExported(tampered));
        Assert.False(spool.AcknowledgeReconciliation(2));
        // Resubmitting the second item with its true hash archives it with no mismatch.
        Assert.Equal((1, 0), spool.ArchiveExported(receipt with { Items = [receipt.Items[1]] }));
        // Acknowledgement needs the exact rejected count: 1 is refused and 2 clears the
        // reconciliation flag.
        Assert.False(spool.AcknowledgeReconciliation(1));
        Assert.True(spool.AcknowledgeReconciliation(2));
        Assert.False(spool.RequiresReconciliation);
    }

    [Fact]
    public void SettingsProbeWaitsCapturesOneSettingChangeAndEnds()
    {
        using var probe = new WebhookSettingsProbe();
        var setting = new EntityChangeEventMessage { EventType = EntityEventType.Modify, EntityType = "Setting" };
        // Before Start, a matching message is not captured.
        Assert.False(probe.TryCapture(setting, out _, out _));
        // Starting again with the same note succeeds, but a different note is refused while the
        // first one waits.
        Assert.True(probe.Start("n1", default));
        Assert.True(probe.Start("n1", default));
        Assert.False(probe.Start("n2", default));
        // Only a Modify of a Setting entity is captured: an Add, another entity type and other
        // message kinds are ignored.
        Assert.False(probe.TryCapture(new EntityChangeEventMessage { EventType = EntityEventType.Add, EntityType = "Setting" }, out _, out _));
        Assert.False(probe.TryCapture(new EntityChangeEventMessage { EventType = EntityEventType.Modify, EntityType = "Host" }, out _, out _));
        Assert.False(probe.TryCapture(new UserBalanceChangeEventMessage(), out _, out _));
        // The capture yields the note given to Start and moves the state to sending. A second
        // capture then fails, so one probe sends once.
        Assert.True(probe.TryCapture(setting, out var note, out _));
        Assert.Equal("n1", note);
        Assert.Equal("sending", Json(probe.Snapshot()).GetProperty("state").GetString());
        Assert.False(probe.TryCapture(setting, out _, out _));
        // Finishing with a note other than the active one has no effect. Success for n1 sets the
        // state to ok.
        probe.Finish("n2", false, "other");
        probe.Finish("n1", true);
        Assert.Equal("ok", Json(probe.Snapshot()).GetProperty("state").GetString());
    }

    [Theory]
    [InlineData(false, "timeout")]
    [InlineData(true, "stopped")]
    public async Task SettingsProbeFailsOnItsDeadlineOrOnStop(bool stop, string error)
    {
        using var probe = new WebhookSettingsProbe();
        using var stopping = new CancellationTokenSource();
        // The timeout case gets a 50 ms deadline. The stop case gets a minute, so only the
        // cancellation can end it within the polling window.
        probe.Start("n", stopping.Token, stop ? TimeSpan.FromMinutes(1) : TimeSpan.FromMilliseconds(50));
        if (stop) stopping.Cancel();
        JsonElement snapshot;
        // Polls for about a second (50 × 20 ms) while the state is still waiting.
        for (var i = 0; (snapshot = Json(probe.Snapshot())).GetProperty("state").GetString() == "waiting" && i < 50; i++) await Task.Delay(20);
        Assert.Equal("failed", snapshot.GetProperty("state").GetString());
        Assert.Equal(error, snapshot.GetProperty("error").GetString());
    }
}
