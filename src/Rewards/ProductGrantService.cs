/*
 * Grants a product to a user through a native cart and records each attempt in a ledger journal,
 * so that a repeated or interrupted grant is reconciled rather than applied twice. GrantAsync
 * holds the optional update gate and the ledger lock. It checks any stored journal for the grant
 * id against the current payload hash and scope and asks the native adapter to reconcile. Only
 * then does it prepare, accept and discard a cart, moving the journal through the phases prepared,
 * accepting, committed or uncertain. StatusAsync runs the same checks and reconciliation without
 * creating a cart, and both map failures to ProductGrantException codes.
 */
namespace GizmoV3.Plugin.FenmeNo.Rewards;

public sealed class ProductGrantService
{
    private IProductGrantLedger ledger;
    private IProductGrantNative nativeAdapter;
    /// <summary>
    /// When this is null, GrantAsync runs ungated; when it is set, a null lease from Enter fails
    /// the call with 503 before the ledger is touched.
    /// </summary>
    private readonly global::FenmeNo.ModuleUpdater.ModuleUpdateGate? updateGate;
    public ProductGrantService(IProductGrantLedger ledger, IProductGrantNative native, global::FenmeNo.ModuleUpdater.ModuleUpdateGate? updateGate = null) { this.ledger = ledger; nativeAdapter = native; this.updateGate = updateGate; }
    /// <summary>
    /// A call whose stored journal reconciles to a matching native receipt returns that receipt
    /// without creating another cart.
    /// </summary>
    public async Task<ProductGrantReceipt> GrantAsync(ProductGrantRequest request, CancellationToken cancellationToken)
    {
        if (!request.IsValid) throw new ProductGrantException("PRODUCT_GRANT_INVALID_REQUEST", 400, true);
        // The lease is disposed only when the method exits, so it spans the ledger lock, the cart
        // work and the cart discard.
        using var updateLease = updateGate?.Enter();
        if (updateGate is not null && updateLease is null) throw new ProductGrantException("PRODUCT_GRANT_MODULE_UPDATING", 503, true);
        // The outer catches use these two flags to pick the third exception argument: true only
        // for failures after the pre-checks passed and before the journal reached the accepting
        // phase.
        var acceptanceRelevantEffectPossible = false;
        var acceptanceCorrelationEstablished = false;
        try
        {
            // The lock takes no grant id and is held across every native call, including the cart
            // discard in the inner finally.
            await using var lease = await ledger.LockAsync(cancellationToken);
            var scope = await nativeAdapter.ValidateScopeAsync(request, false, cancellationToken);
            ledger.EnsureIdentity(scope.Identity);
            var payloadHash = request.PayloadHash(scope.Identity);
            var existing = ledger.Read(request.GrantId);
            // A stored journal must carry the same payload hash and an equal request; anything
            // else is treated as a conflict, not a retry.
            if (existing is not null && (existing.PayloadHash != payloadHash || existing.Request != request)) throw new ProductGrantException("PRODUCT_GRANT_PAYLOAD_CONFLICT", 409, false);
            if (existing is not null && (existing.Scope.Identity != scope.Identity || existing.Scope.UserGuid != scope.UserGuid || existing.Scope.ProductGuid != scope.ProductGuid || existing.Scope.ProductKind != scope.ProductKind)) throw new ProductGrantException("PRODUCT_GRANT_RECONCILIATION_REQUIRED", 409, false);
            if (existing is not null)
            {
                var recovered = await nativeAdapter.ReconcileAsync(existing, cancellationToken);
                // This is the replay path. A native receipt that matches the request and the
                // stored expected points, and equals any receipt already stored, is recorded as
                // committed and returned.
                if (recovered is not null && recovered.Matches(request, existing.Scope.ExpectedPointsAward) && (existing.Receipt is null || existing.Receipt == recovered)) { ledger.Write(existing with { Phase = "committed", Receipt = recovered }); return recovered; }
                // Only a journal still in prepared, with no native marker, falls through to be
                // attempted again. Any other phase without a matching receipt, or any marker,
                // returns 409.
                if (existing.Phase != "prepared" || await nativeAdapter.MarkerExistsAsync(existing, cancellationToken))
                    throw new ProductGrantException("PRODUCT_GRANT_RECONCILIATION_REQUIRED", 409, false);
            }
            ledger.ValidatePendingIntegrity();
            // A fresh intent is built even when a prepared journal exists, with a new timestamp
            // and no receipt. It is first written as committed, as uncertain, or after the final
            // scope check.
            var intent = new ProductGrantJournal(request, payloadHash, scope.Marker(request, payloadHash), scope, "prepared", DateTimeOffset.UtcNow, null);
            var preRemote = await nativeAdapter.ReconcileAsync(intent, cancellationToken);
            if (preRemote is not null && preRemote.Matches(request, intent.Scope.ExpectedPointsAward))
            {
                ledger.Write(intent with { Phase = "committed", Receipt = preRemote });
                return preRemote;
            }
            // Reads as (no journal and a pending entry for this id) or marker exists. The marker
            // query runs only when the first part is false, and either case is recorded as
            // uncertain.
            if (existing is null && ledger.HasPending(request.GrantId) || await nativeAdapter.MarkerExistsAsync(intent, cancellationToken))
            {
                ledger.Write(intent with { Phase = "uncertain" });
                throw new ProductGrantException("PRODUCT_GRANT_RECONCILIATION_REQUIRED", 409, false);
            }
            // From here on, native cart and shift rejections are mapped to 400 codes by the outer
            // catches instead of falling to the 503 catch-all.
            acceptanceRelevantEffectPossible = true;
            var finalScope = await nativeAdapter.ValidateScopeAsync(request, true, cancellationToken);
            if (finalScope.Identity != scope.Identity || finalScope.UserGuid != scope.UserGuid || finalScope.ProductGuid != scope.ProductGuid || finalScope.ProductKind != scope.ProductKind) throw new ProductGrantException("PRODUCT_GRANT_SCOPE_CHANGED", 409, false);
            // The journal is persisted as prepared with the final scope before the cart exists, so
            // later matching uses this scope's expected points.
            intent = intent with { Scope = finalScope }; ledger.Write(intent);
            var cartId = Guid.Empty;
            var acceptanceAttempted = false;
            try
            {
                try
                {
                    cartId = await nativeAdapter.PrepareCartAsync(intent, cancellationToken);
                    await nativeAdapter.ValidateCartScopeAsync(intent, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Written before AcceptAsync, so an interruption during acceptance leaves an
                    // accepting journal, which later calls refuse to retry.
                    intent = intent with { Phase = "accepting" }; ledger.Write(intent);
                    acceptanceAttempted = true; acceptanceCorrelationEstablished = true;
                    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    // Acceptance uses its own two-minute timeout instead of the caller's token,
                    // and every error is ignored; the outcome is decided only by the
                    // reconciliation that follows.
                    try { await nativeAdapter.AcceptAsync(cartId, timeout.Token); }
                    catch { }
                    using var reconcileAfterAccept = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    var receipt = await nativeAdapter.ReconcileAsync(intent, reconcileAfterAccept.Token);
                    // Any reconciliation miss after acceptance leaves the grant uncertain rather
                    // than retryable.
                    if (receipt is null || !receipt.Matches(request, intent.Scope.ExpectedPointsAward)) { ledger.Write(intent with { Phase = "uncertain" }); throw new ProductGrantException("PRODUCT_GRANT_RECONCILIATION_REQUIRED", 409, false); }
                    ledger.Write(intent with { Phase = "committed", Receipt = receipt }); return receipt;
                }
                catch (ProductGrantException)
                {
                    throw;
                }
                catch when (acceptanceAttempted)
                {
                    // Reached for any non-grant exception once acceptance was attempted, including
                    // the 30-second reconcile timeout. A failed ledger write is ignored so that
                    // the 409 still surfaces.
                    try { ledger.Write(intent with { Phase = "uncertain" }); } catch { }
                    throw new ProductGrantException("PRODUCT_GRANT_RECONCILIATION_REQUIRED", 409, false);
                }
            }
            finally
            {
                // Runs after success and failure alike, still inside the ledger lock. Discard is
                // called without a cancellation token and its errors are ignored.
                if (cartId != Guid.Empty) { try { await nativeAdapter.DiscardCartAsync(cartId); } catch { } }
            }
        }
        catch (ProductGrantException ex)
        {
            // Example: a CartException with TimeRestricted from PrepareCartAsync becomes
            // PRODUCT_GRANT_TIME_RESTRICTED with 400 and true. The same exception from the first
            // ValidateScopeAsync, before the flags change, falls to the catch-all as 503 with
            // false, and cancellation passes through unchanged.
            if (acceptanceRelevantEffectPossible && !acceptanceCorrelationEstablished && !ex.KnownNoEffect) throw new ProductGrantException(ex.Code, ex.StatusCode, true);
            throw;
        }
        catch (OperationCanceledException) { throw; }
        catch (Gizmo.Server.Exceptions.CartException ex) when (acceptanceRelevantEffectPossible && !acceptanceCorrelationEstablished && ex.ErrorCode == Gizmo.Server.Exceptions.CartErrorCode.TimeRestricted) { throw new ProductGrantException("PRODUCT_GRANT_TIME_RESTRICTED", 400, true); }
        catch (Gizmo.Server.Exceptions.CartException) when (acceptanceRelevantEffectPossible && !acceptanceCorrelationEstablished) { throw new ProductGrantException("PRODUCT_GRANT_NATIVE_REJECTED", 400, true); }
        catch (Gizmo.Server.Exceptions.ShiftException ex) when (acceptanceRelevantEffectPossible && !acceptanceCorrelationEstablished && ex.ErrorCode == Gizmo.Server.Exceptions.ShiftExceptionErrorCode.Required) { throw new ProductGrantException("PRODUCT_GRANT_SHIFT_REQUIRED", 400, true); }
        catch { throw new ProductGrantException("PRODUCT_GRANT_STORAGE_UNAVAILABLE", 503, acceptanceRelevantEffectPossible && !acceptanceCorrelationEstablished); }
    }
    /// <summary>
    /// Reports the outcome for a grant id without preparing or accepting a cart, and takes no
    /// update gate.
    /// </summary>
    public async Task<ProductGrantReceipt> StatusAsync(ProductGrantRequest request, CancellationToken cancellationToken)
    {
        if (!request.IsValid) throw new ProductGrantException("PRODUCT_GRANT_INVALID_REQUEST", 400, true);
        try
        {
            await using var lease = await ledger.LockAsync(cancellationToken);
            var scope = await nativeAdapter.ValidateScopeAsync(request, false, cancellationToken);
            ledger.EnsureIdentity(scope.Identity);
            var payloadHash = request.PayloadHash(scope.Identity);
            var journal = ledger.Read(request.GrantId);
            if (journal is not null && (journal.PayloadHash != payloadHash || journal.Request != request)) throw new ProductGrantException("PRODUCT_GRANT_PAYLOAD_CONFLICT", 409, false);
            if (journal is not null && (journal.Scope.Identity != scope.Identity || journal.Scope.UserGuid != scope.UserGuid || journal.Scope.ProductGuid != scope.ProductGuid || journal.Scope.ProductKind != scope.ProductKind)) throw new ProductGrantException("PRODUCT_GRANT_RECONCILIATION_REQUIRED", 409, false);
            // With no journal, a synthetic prepared probe is built only to query the native side,
            // and it is stored only if that reconciliation matches.
            var probe = journal ?? new ProductGrantJournal(request, payloadHash, scope.Marker(request, payloadHash), scope, "prepared", DateTimeOffset.UtcNow, null);
            var recovered = await nativeAdapter.ReconcileAsync(probe, cancellationToken);
            if (recovered is not null && recovered.Matches(request, probe.Scope.ExpectedPointsAward) && (probe.Receipt is null || probe.Receipt == recovered))
            { ledger.Write(probe with { Phase = "committed", Receipt = recovered }); return recovered; }
            // The 404 below is reached only for a prepared or absent journal with no pending entry
            // and no native marker; every other miss is a 409.
            if (((probe.Phase != "prepared" || (journal is null && ledger.HasPending(request.GrantId))) || await nativeAdapter.MarkerExistsAsync(probe, cancellationToken)))
                throw new ProductGrantException("PRODUCT_GRANT_RECONCILIATION_REQUIRED", 409, false);
            throw new ProductGrantException("PRODUCT_GRANT_NOT_FOUND", 404, true);
        }
        catch (ProductGrantException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch { throw new ProductGrantException("PRODUCT_GRANT_STORAGE_UNAVAILABLE", 503, false); }
    }
}
