/*
 * Two parallel pairs of contracts, one pair for product grants and one for time grants. Each pair
 * has a ledger that locks, stores journals by grant id and checks pending entries. Each also has a
 * native side that validates scope, prepares, accepts or discards a cart, reconciles a journal and
 * tests for a marker.
 */
namespace GizmoV3.Plugin.FenmeNo.Rewards;

public interface IProductGrantLedger
{
    /// <summary>
    /// The lock is held until the returned object is disposed asynchronously, so callers hold it
    /// with await using.
    /// </summary>
    Task<IAsyncDisposable> LockAsync(CancellationToken cancellationToken);
    void EnsureIdentity(string identity);
    ProductGrantJournal? Read(string grantId);
    void Write(ProductGrantJournal journal);
    void ValidatePendingIntegrity();
    bool HasPending(string grantId);
}

public interface IProductGrantNative
{
    /// <summary>
    /// The same method serves read and write paths. forMutation tells the implementation which one
    /// is calling.
    /// </summary>
    Task<ProductGrantScope> ValidateScopeAsync(ProductGrantRequest request,bool forMutation,CancellationToken cancellationToken);
    Task<Guid> PrepareCartAsync(ProductGrantJournal journal,CancellationToken cancellationToken);
    Task ValidateCartScopeAsync(ProductGrantJournal journal,CancellationToken cancellationToken);
    Task AcceptAsync(Guid cartId,CancellationToken cancellationToken);
    /// <summary>
    /// This method takes no cancellation token, unlike the cart steps above.
    /// </summary>
    Task DiscardCartAsync(Guid cartId);
    Task<ProductGrantReceipt> ReconcileAsync(ProductGrantJournal journal,CancellationToken cancellationToken);
    Task<bool> MarkerExistsAsync(ProductGrantJournal journal,CancellationToken cancellationToken);
}

/// <summary>
/// Mirrors IProductGrantLedger member for member, using TimeGrantJournal.
/// </summary>
public interface ITimeGrantLedger
{
    Task<IAsyncDisposable> LockAsync(CancellationToken cancellationToken);
    void EnsureIdentity(string identity);
    TimeGrantJournal? Read(string grantId);
    void Write(TimeGrantJournal journal);
    void ValidatePendingIntegrity();
    bool HasPending(string grantId);
}

/// <summary>
/// Mirrors IProductGrantNative, returning time scopes and receipts.
/// </summary>
public interface ITimeGrantNative
{
    Task<TimeGrantScope> ValidateScopeAsync(TimeGrantRequest request,bool forMutation,CancellationToken cancellationToken);
    Task<Guid> PrepareCartAsync(TimeGrantJournal journal,CancellationToken cancellationToken);
    Task ValidateCartScopeAsync(TimeGrantJournal journal,CancellationToken cancellationToken);
    Task AcceptAsync(Guid cartId,CancellationToken cancellationToken);
    Task DiscardCartAsync(Guid cartId);
    Task<TimeGrantReceipt> ReconcileAsync(TimeGrantJournal journal,CancellationToken cancellationToken);
    Task<bool> MarkerExistsAsync(TimeGrantJournal journal,CancellationToken cancellationToken);
}
