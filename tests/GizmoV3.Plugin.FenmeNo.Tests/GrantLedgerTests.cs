/*
 * Exercises the file-backed grant ledgers in a temporary folder. Time journals are written and
 * read under an async lock, invalid writes and damaged files must throw, and pending-integrity
 * validation is checked after the tests edit the journal and pending-marker files directly. The
 * helpers build journals whose hash and marker are derived from the request and a shared identity
 * hash. They also map a grant id to the file names the ledger is expected to use, so files can be
 * changed behind the ledger's back. Each test instance owns its folder and deletes it in Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GizmoV3.Plugin.FenmeNo.Rewards;

namespace GizmoV3.Plugin.FenmeNo.Tests;

public sealed class GrantLedgerTests : IDisposable
{
    /// <summary>
    /// GrantProofTests also uses this identity hash. Passing a hash of any other value models a
    /// journal or ledger bound to a different identity.
    /// </summary>
    internal static readonly string Identity = TimeGrantRequest.Hash("db-1");
    /// <summary>
    /// xUnit creates one instance per test, so every case starts from an empty folder and never
    /// sees another case's journals or markers.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fenmeno-ledger-").FullName;

    /// <summary>
    /// The marker is the request's grant prefix followed by the payload hash, and the request asks
    /// for 30 minutes. The scope gets a new random Guid on every call, so two journals built for
    /// the same id are not equal.
    /// </summary>
    internal static TimeGrantJournal TimeJournal(string grantId, string phase = "prepared")
    {
        var request = new TimeGrantRequest(grantId, 1, 1, 30);
        var hash = request.PayloadHash(Identity);
        return new(request, hash, request.GrantPrefix(Identity) + hash, new TimeGrantScope(Identity, Guid.NewGuid(), 100, 1, 2, 1, 1), phase, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Product journals take their marker from the scope rather than from the request's prefix, so
    /// the marker tests cover both ways a marker is derived.
    /// </summary>
    internal static ProductGrantJournal ProductJournal(ProductGrantRequest request, ProductGrantScope scope, string phase = "accepting")
    {
        var hash = request.PayloadHash(scope.Identity);
        return new(request, hash, scope.Marker(request, hash), scope, phase, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Reproduces the key the ledger is expected to use: the lowercase hex SHA-256 of the UTF-8
    /// grant id. Ids that differ only in letter case therefore land in different files.
    /// </summary>
    private static string Key(string grantId) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(grantId)));
    /// <summary>
    /// Journals live in "journals/&lt;key&gt;.json". Pending markers live in "pending/&lt;key&gt;",
    /// which has no extension.
    /// </summary>
    private string JournalFile(string grantId) => Path.Combine(_dir, "journals", Key(grantId) + ".json");
    private string MarkerFile(string grantId) => Path.Combine(_dir, "pending", Key(grantId));

    /// <summary>
    /// Rewrites the file without going through the ledger, so the stored content no longer matches
    /// the hash and marker it was written with.
    /// </summary>
    private static void Edit(string path, Action<JsonNode> edit)
    {
        var node = JsonNode.Parse(File.ReadAllText(path))!;
        edit(node);
        File.WriteAllText(path, node.ToJsonString());
    }

    [Fact]
    public async Task JournalRoundTripsUnderTheLockAndStaysPendingUntilCommitted()
    {
        var ledger = new TimeGrantLedger(_dir);
        var journal = TimeJournal("grant-Case-000001");
        var lease = await ledger.LockAsync(default);
        // The first lease is still held, so this second request must stay incomplete; that shows
        // the lock is exclusive.
        var second = ledger.LockAsync(default);
        Assert.False(second.IsCompleted);
        ledger.EnsureIdentity(Identity);
        // An id that was never written reads as null rather than throwing.
        Assert.Null(ledger.Read(journal.Request.GrantId));
        ledger.Write(journal);
        Assert.Equal(journal, ledger.Read(journal.Request.GrantId));
        Assert.True(ledger.HasPending(journal.Request.GrantId));
        // This id differs from the written one only in letter case, and it is not pending, because
        // the key hashes the exact bytes.
        Assert.False(ledger.HasPending("grant-case-000001"));
        var receipt = new TimeGrantReceipt(journal.Request.GrantId, 1, 1, 30, 10, 20, 30, 0, 0);
        // Committing together with a receipt is what clears the pending state.
        ledger.Write(journal with { Phase = "committed", Receipt = receipt });
        Assert.False(ledger.HasPending(journal.Request.GrantId));
        Assert.Equal(receipt, ledger.Read(journal.Request.GrantId)!.Receipt);
        await lease.DisposeAsync();
        // Disposing the lease a second time must not throw. The waiting second lock is only
        // granted once the first lease is released.
        await lease.DisposeAsync();
        await (await second).DisposeAsync();
    }

    [Theory]
    [InlineData("other-identity")]
    [InlineData("committed-without-receipt")]
    [InlineData("unknown-phase")]
    [InlineData("corrupt-journal")]
    [InlineData("journal-of-another-grant")]
    public void LedgerFailsClosed(string fault)
    {
        var ledger = new TimeGrantLedger(_dir);
        ledger.EnsureIdentity(Identity);
        var journal = TimeJournal("grant-fault-000001");
        ledger.Write(journal);
        // Each fault must throw: binding a second, different identity; a committed phase with no
        // receipt; a phase the ledger does not know; JSON cut off mid-value; and a journal copied
        // under another grant's file name, whose content still names grant-fault-000001.
        Action act = fault switch
        {
            "other-identity" => () => ledger.EnsureIdentity(TimeGrantRequest.Hash("db-2")),
            "committed-without-receipt" => () => ledger.Write(journal with { Phase = "committed" }),
            "unknown-phase" => () => ledger.Write(journal with { Phase = "done" }),
            "corrupt-journal" => () => { File.WriteAllText(JournalFile("grant-fault-000001"), "{\"request\":"); ledger.Read("grant-fault-000001"); },
            _ => () => { File.Copy(JournalFile("grant-fault-000001"), JournalFile("grant-fault-000002")); ledger.Read("grant-fault-000002"); },
        };
        // ThrowsAny accepts any exception type, so only the failure itself is checked.
        Assert.ThrowsAny<Exception>(act);
    }

    [Theory]
    [InlineData("intact", false)]
    [InlineData("marker-without-journal", false)]
    [InlineData("committed-leftover", false)]
    [InlineData("corrupt", true)]
    [InlineData("duplicate", true)]
    [InlineData("marker-of-another-grant", true)]
    [InlineData("tampered-payload", true)]
    [InlineData("tampered-marker", true)]
    [InlineData("other-identity", true)]
    [InlineData("product-intact", false)]
    [InlineData("product-tampered-marker", true)]
    public void PendingIntegrity(string entry, bool fails)
    {
        string grantId;
        Action validate;
        // Both ledgers expose ValidatePendingIntegrity, so the method is captured as a delegate
        // and the rest of the test is shared. Product grants use a 64-character id.
        if (entry.StartsWith("product-"))
        {
            var ledger = new ProductGrantLedger(_dir);
            ledger.EnsureIdentity(Identity);
            var journal = ProductJournal(new ProductGrantRequest(new string('c', 64), 1, 1, 10), new ProductGrantScope(Identity, Guid.NewGuid(), 100, 1, 2, 1, Guid.NewGuid(), 1, 5));
            ledger.Write(journal);
            (grantId, validate) = (journal.Request.GrantId, ledger.ValidatePendingIntegrity);
        }
        else
        {
            var ledger = new TimeGrantLedger(_dir);
            ledger.EnsureIdentity(Identity);
            var journal = TimeJournal("grant-pending-00001");
            ledger.Write(journal);
            // Committing first removes the pending marker. The switch below puts it back, leaving
            // a stale marker beside a committed journal.
            if (entry == "committed-leftover") ledger.Write(journal with { Phase = "committed", Receipt = new(journal.Request.GrantId, 1, 1, 30, 10, 20, 30, 0, 0) });
            (grantId, validate) = (journal.Request.GrantId, ledger.ValidatePendingIntegrity);
        }
        var path = JournalFile(grantId);
        switch (entry)
        {
            // Deleting the journal leaves an orphan marker. Validation tolerates it and keeps it.
            case "marker-without-journal": File.Delete(path); break;
            case "committed-leftover": File.WriteAllText(MarkerFile(grantId), grantId); break;
            case "corrupt": File.WriteAllText(path, "not json"); break;
            case "duplicate":
                // Adds a second journal-and-marker pair whose content still names the first grant.
                File.Copy(path, JournalFile("grant-pending-00002"));
                File.WriteAllText(MarkerFile("grant-pending-00002"), "grant-pending-00002");
                break;
            case "marker-of-another-grant": File.WriteAllText(MarkerFile(grantId), "grant-pending-00002"); break;
            // Changing the minutes from 30 to 31 breaks the payload hash recorded in the journal.
            case "tampered-payload": Edit(path, n => n["request"]!["minutes"] = 31); break;
            // Appending "0" keeps the marker's form but breaks its match with the request and
            // hash.
            case "tampered-marker" or "product-tampered-marker": Edit(path, n => n["marker"] = n["marker"]!.GetValue<string>() + "0"); break;
            case "other-identity": Edit(path, n => n["scope"]!["identity"] = TimeGrantRequest.Hash("db-2")); break;
        }
        if (fails) Assert.ThrowsAny<Exception>(validate);
        else validate();
        // Validation removes only the stale marker of a committed grant. Every other case, whether
        // it passes or throws, leaves the marker on disk.
        Assert.Equal(entry != "committed-leftover", File.Exists(MarkerFile(grantId)));
    }

    /// <summary>
    /// Recursive delete, because the ledger creates the journals and pending subfolders.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);
}
