using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Helpers;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

/// <summary>
/// File journal of grants under one directory: "identity" holds the bound database identity,
/// "journals/&lt;key&gt;.json" one journal per grant and "pending/&lt;key&gt;" a marker while the grant is
/// not committed. The key is the SHA-256 of the grant id, so ids that differ only in case never
/// share a file. Every member except LockAsync runs under the lock.
/// </summary>
public abstract class JsonGrantLedger<TJournal> where TJournal : class
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string[] Phases = ["prepared", "accepting", "uncertain", "committed"];
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _root;

    protected JsonGrantLedger(string root) => _root = root;

    protected abstract string? GrantIdOf(TJournal journal);
    protected abstract string? PhaseOf(TJournal journal);
    protected abstract bool HasReceipt(TJournal journal);
    /// <summary>
    /// The journal belongs to this identity: its scope, payload hash and marker are the ones the
    /// request yields under it.
    /// </summary>
    protected abstract bool IsBound(TJournal journal, string identity);

    private string IdentityPath => Path.Combine(_root, "identity");
    private string JournalPath(string key) => Path.Combine(_root, "journals", key + ".json");
    private string PendingPath(string key) => Path.Combine(_root, "pending", key);
    private static string Key(string grantId) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(grantId)));

    public async Task<IAsyncDisposable> LockAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        return new Lease(_gate);
    }

    public void EnsureIdentity(string identity)
    {
        if (identity.Length != 64 || !identity.All(char.IsAsciiHexDigitLower))
            throw new InvalidDataException("Invalid database identity.");
        // Once bound, the ledger refuses every other database, so journals never meet orders of a
        // restored or different database.
        if (File.Exists(IdentityPath))
        {
            if (File.ReadAllText(IdentityPath) != identity) throw new InvalidDataException("The grant ledger belongs to another database.");
            return;
        }
        WriteAtomic(IdentityPath, Encoding.UTF8.GetBytes(identity));
    }

    /// <summary>
    /// Null when the grant has no journal; a journal that does not parse or names another grant
    /// throws.
    /// </summary>
    protected TJournal? ReadJournal(string grantId)
    {
        var path = JournalPath(Key(grantId));
        if (!File.Exists(path)) return null;
        var journal = Parse(path);
        return GrantIdOf(journal) == grantId ? journal : throw new InvalidDataException("Grant journal does not match its grant.");
    }

    /// <summary>
    /// The pending marker is written before a non-committed journal and removed after a committed
    /// one, so a crash in between always leaves the grant pending.
    /// </summary>
    protected void WriteJournal(TJournal journal)
    {
        var phase = PhaseOf(journal);
        if (GrantIdOf(journal) is not { } grantId || !Phases.Contains(phase) || phase == "committed" && !HasReceipt(journal))
            throw new InvalidDataException("Invalid grant journal.");
        var key = Key(grantId);
        if (phase != "committed" && !File.Exists(PendingPath(key)))
            WriteAtomic(PendingPath(key), Encoding.UTF8.GetBytes(grantId));
        WriteAtomic(JournalPath(key), JsonSerializer.SerializeToUtf8Bytes(journal, Json));
        if (phase == "committed" && File.Exists(PendingPath(key))) File.Delete(PendingPath(key));
    }

    public bool HasPending(string grantId) => File.Exists(PendingPath(Key(grantId)));

    /// <summary>
    /// Every pending marker must name the grant of its key, and a journal beside it must parse,
    /// belong to the same grant and be bound to the ledger's identity. A marker left by a committed
    /// journal (a crash before its removal) is removed; a marker without a journal is left to
    /// HasPending.
    /// </summary>
    public void ValidatePendingIntegrity()
    {
        var pending = Path.Combine(_root, "pending");
        if (!Directory.Exists(pending)) return;
        string? identity = null;
        foreach (var marker in Directory.EnumerateFiles(pending))
        {
            var key = Path.GetFileName(marker);
            if (Key(File.ReadAllText(marker)) != key) throw new InvalidDataException("Pending marker does not match its grant.");
            if (!File.Exists(JournalPath(key))) continue;
            var journal = Parse(JournalPath(key));
            identity ??= File.ReadAllText(IdentityPath);
            if (GrantIdOf(journal) is not { } grantId || Key(grantId) != key || !Phases.Contains(PhaseOf(journal)) || !IsBound(journal, identity))
                throw new InvalidDataException("Pending grant journal failed its integrity check.");
            if (PhaseOf(journal) == "committed")
            {
                if (!HasReceipt(journal)) throw new InvalidDataException("Committed grant journal has no receipt.");
                File.Delete(marker);
            }
        }
    }

    private static TJournal Parse(string path)
        => JsonSerializer.Deserialize<TJournal>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException("Empty grant journal.");

    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The bytes are on disk before the rename, so "accepting" is durable before the
                // cart is accepted.
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }

    private sealed class Lease(SemaphoreSlim gate) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Time-grant journals under PluginDir/fenmeno-rewards/time.
/// </summary>
public sealed class TimeGrantLedger(string root) : JsonGrantLedger<TimeGrantJournal>(root), ITimeGrantLedger
{
    public TimeGrantLedger() : this(Path.Combine(PathHelper.PluginDir, "fenmeno-rewards", "time")) { }

    public TimeGrantJournal? Read(string grantId) => ReadJournal(grantId);
    public void Write(TimeGrantJournal journal) => WriteJournal(journal);
    protected override string? GrantIdOf(TimeGrantJournal journal) => journal.Request?.GrantId;
    protected override string? PhaseOf(TimeGrantJournal journal) => journal.Phase;
    protected override bool HasReceipt(TimeGrantJournal journal) => journal.Receipt is not null;
    protected override bool IsBound(TimeGrantJournal journal, string identity)
        => journal.Scope?.Identity == identity && journal.PayloadHash == journal.Request!.PayloadHash(identity) &&
            journal.Marker == journal.Request.GrantPrefix(identity) + journal.PayloadHash;
}

/// <summary>
/// Product-grant journals under PluginDir/fenmeno-rewards/products.
/// </summary>
public sealed class ProductGrantLedger(string root) : JsonGrantLedger<ProductGrantJournal>(root), IProductGrantLedger
{
    public ProductGrantLedger() : this(Path.Combine(PathHelper.PluginDir, "fenmeno-rewards", "products")) { }

    public ProductGrantJournal? Read(string grantId) => ReadJournal(grantId);
    public void Write(ProductGrantJournal journal) => WriteJournal(journal);
    protected override string? GrantIdOf(ProductGrantJournal journal) => journal.Request?.GrantId;
    protected override string? PhaseOf(ProductGrantJournal journal) => journal.Phase;
    protected override bool HasReceipt(ProductGrantJournal journal) => journal.Receipt is not null;
    protected override bool IsBound(ProductGrantJournal journal, string identity)
        => journal.Scope?.Identity == identity && journal.PayloadHash == journal.Request!.PayloadHash(identity) &&
            journal.Marker == journal.Scope.Marker(journal.Request, journal.PayloadHash);
}
