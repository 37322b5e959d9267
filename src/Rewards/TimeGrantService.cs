/*
 * Grants time through a native backend under a ledger lock and keeps a journal per grant id whose
 * phase moves from prepared to accepting and then to committed or uncertain. A retry with the same
 * grant id is therefore reconciled against what the native side already holds instead of redoing
 * the work. GrantAsync runs only when the optional update gate yields a claim; it checks payload
 * and scope against any existing journal, probes the native side, then prepares, accepts,
 * reconciles and discards a cart. StatusAsync makes the same checks and the same reconcile probe
 * without cart work. All outcomes surface as TimeGrantException with a code, a status and a
 * boolean flag.
 */
using FenmeNo.ModuleUpdater;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

public sealed class TimeGrantService(ITimeGrantLedger ledger, ITimeGrantNative native,
    ModuleUpdateGate? updateGate = null)
{
    private readonly ITimeGrantLedger _ledger = ledger;
    private readonly ITimeGrantNative _native = native;
    private readonly ModuleUpdateGate? _updateGate = updateGate;

    public async Task<TimeGrantReceipt> GrantAsync(TimeGrantRequest request, CancellationToken cancellationToken)
    {
        // The update claim is held across the whole call so the update gate sees the operation in progress.
        using var updateClaim = _updateGate?.Enter();
        // With no gate, updateClaim is null as expected, so only a non-null gate returning null
        // counts as a refusal.
        if (_updateGate is not null && updateClaim is null)
        {
            // Never admit a new grant while a module update is applying: the caller receives a typed retryable
            // outcome and can retry once the update has completed.
            throw new TimeGrantException("TIME_GRANT_MODULE_UPDATING", 503, true);
        }

        if (!request.IsValid) throw new TimeGrantException("TIME_GRANT_INVALID_REQUEST", 400, true);
        // These two flags drive the outer catch. The first is set once native revalidation begins;
        // the second is set once the accepting phase is persisted.
        var acceptanceRelevantEffectPossible = false;
        var acceptanceCorrelationEstablished = false;
        try
        {
            // The lease spans validation and the native call.
            await using var lease = await _ledger.LockAsync(cancellationToken);
            var scope = await _native.ValidateScopeAsync(request, false, cancellationToken);
            _ledger.EnsureIdentity(scope.Identity);
            // The hash is derived with the scope identity. It is stored in the journal and
            // appended to the grant prefix to form the journal's third field.
            var payloadHash = request.PayloadHash(scope.Identity);
            var journal = _ledger.Read(request.GrantId);
            // Reusing a grant id with a different payload is a hard conflict with the flag false.
            if (journal is not null &&
                (journal.PayloadHash != payloadHash || journal.Request != request))
                throw new TimeGrantException("TIME_GRANT_PAYLOAD_CONFLICT", 409, false);
            if (journal is not null && (journal.Scope.Identity != scope.Identity || journal.Scope.UserGuid != scope.UserGuid))
                throw new TimeGrantException("TIME_GRANT_RECONCILIATION_REQUIRED", 409, false);
            if (journal is not null)
            {
                // Replay path: native already holds a matching receipt, and the journal has no
                // receipt or the same one, so the call commits and returns it without new native
                // work.
                var existing = await _native.ReconcileAsync(journal, cancellationToken);
                if (existing is not null && existing.Matches(request) &&
                    (journal.Receipt is null || journal.Receipt == existing))
                {
                    _ledger.Write(journal with { Phase = "committed", Receipt = existing });
                    return existing;
                }
                // A journal past "prepared", or one whose marker already exists, must not redo native work.
                if (journal.Phase != "prepared" || await _native.MarkerExistsAsync(journal, cancellationToken))
                    throw new TimeGrantException("TIME_GRANT_RECONCILIATION_REQUIRED", 409, false);
            }
            _ledger.ValidatePendingIntegrity();
            // This journal is built in memory only; nothing is written unless a later step decides
            // an outcome.
            var prepared = new TimeGrantJournal(request, payloadHash, request.GrantPrefix(scope.Identity) + payloadHash, scope,
                "prepared", DateTimeOffset.UtcNow, null);
            // The native side may already hold this grant even though no journal exists, so a
            // matching receipt is committed and returned here.
            var preflight = await _native.ReconcileAsync(prepared, cancellationToken);
            if (preflight is not null && preflight.Matches(request))
            {
                _ledger.Write(prepared with { Phase = "committed", Receipt = preflight });
                return preflight;
            }

            // Another live journal owning the id, or an existing marker, quarantines the grant as uncertain.
            if (journal is null && _ledger.HasPending(request.GrantId)
                || await _native.MarkerExistsAsync(prepared, cancellationToken))
            {
                // Writing the uncertain phase first means a later call takes the journal branch,
                // where a phase other than prepared refuses native work.
                _ledger.Write(prepared with { Phase = "uncertain" });
                throw new TimeGrantException("TIME_GRANT_RECONCILIATION_REQUIRED", 409, false);
            }
            acceptanceRelevantEffectPossible = true;
            // This is revalidation with the flag true; a different identity or user guid than the
            // first validation aborts before any cart exists.
            var revalidated = await _native.ValidateScopeAsync(request, true, cancellationToken);
            if (revalidated.Identity != scope.Identity || revalidated.UserGuid != scope.UserGuid)
                throw new TimeGrantException("TIME_GRANT_SCOPE_CHANGED", 409, false);
            prepared = prepared with { Scope = revalidated };
            // The prepared journal is persisted before the cart is made. A failure before
            // accepting leaves it prepared, so a retry can proceed if no marker exists.
            _ledger.Write(prepared);
            // Guid.Empty marks that no cart needs discarding.
            var cartId = Guid.Empty;
            var acceptingPersisted = false;
            TimeGrantReceipt? receipt = null;
            try
            {
                cartId = await _native.PrepareCartAsync(prepared, cancellationToken);
                await _native.ValidateCartScopeAsync(prepared, cancellationToken);
                // Cancellation is honoured only up to this point; after accepting is persisted,
                // failures are not simply abandoned.
                cancellationToken.ThrowIfCancellationRequested();
                // Once "accepting" is persisted, every later failure converges through reconcile/repair.
                prepared = prepared with { Phase = "accepting" };
                _ledger.Write(prepared);
                acceptingPersisted = true;
                acceptanceCorrelationEstablished = true;
                // The accept and the reconcile use their own timeouts, two minutes and 30 seconds,
                // instead of the caller's token, so caller cancellation cannot cut them short.
                using var acceptWindow = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                try { await _native.AcceptAsync(cartId, acceptWindow.Token); }
                // The outcome of the accept is not known here; the reconcile below decides it.
                catch { }
                using var reconcileTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                receipt = await _native.ReconcileAsync(prepared, reconcileTimeout.Token);
                // A missing or mismatched receipt after accept leaves the grant uncertain instead
                // of committed.
                if (receipt is null || !receipt.Matches(request))
                {
                    _ledger.Write(prepared with { Phase = "uncertain" });
                    throw new TimeGrantException("TIME_GRANT_RECONCILIATION_REQUIRED", 409, false);
                }
                _ledger.Write(prepared with { Phase = "committed", Receipt = receipt });
            }
            catch (TimeGrantException)
            {
                throw;
            }
            catch when (acceptingPersisted)
            {
                // A failed ledger write is swallowed so that the reconciliation error, not the
                // storage error, reaches the caller.
                try { _ledger.Write(prepared with { Phase = "uncertain" }); } catch { }
                throw new TimeGrantException("TIME_GRANT_RECONCILIATION_REQUIRED", 409, false);
            }
            finally
            {
                // The cart is discarded on every path once it exists, without the caller's token,
                // and discard errors are ignored.
                if (cartId != Guid.Empty)
                {
                    try { await _native.DiscardCartAsync(cartId); } catch { }
                }
            }
            // The receipt cannot be null here, because the null case threw above.
            return receipt!;
        }
        catch (TimeGrantException exception)
        {
            // Once a native effect may exist, a same-request replay of an uncertain outcome must revisit reconcile
            // rather than be rejected fresh.
            if (acceptanceRelevantEffectPossible && !acceptanceCorrelationEstablished && !exception.KnownNoEffect)
                throw new TimeGrantException(exception.Code, exception.StatusCode, true);
            // Example: SCOPE_CHANGED from revalidation is raised after the first flag is set but
            // before the second, so it is rethrown with the flag true unless KnownNoEffect holds.
            // Other failures become STORAGE_UNAVAILABLE, whose flag is true only in that same
            // window. Cancellations propagate unchanged.
            throw;
        }
        catch (OperationCanceledException) { throw; }
        catch { throw new TimeGrantException("TIME_GRANT_STORAGE_UNAVAILABLE", 503, acceptanceRelevantEffectPossible && !acceptanceCorrelationEstablished); }
    }

    /// <summary>
    /// This method does not enter the update gate. It writes the ledger only when a matching
    /// receipt lets it commit.
    /// </summary>
    public async Task<TimeGrantReceipt> StatusAsync(TimeGrantRequest request, CancellationToken cancellationToken)
    {
        if (!request.IsValid) throw new TimeGrantException("TIME_GRANT_INVALID_REQUEST", 400, true);
        try
        {
            await using var lease = await _ledger.LockAsync(cancellationToken);
            var scope = await _native.ValidateScopeAsync(request, false, cancellationToken);
            _ledger.EnsureIdentity(scope.Identity);
            var payloadHash = request.PayloadHash(scope.Identity);
            var journal = _ledger.Read(request.GrantId);
            if (journal is not null && (journal.Request != request || journal.PayloadHash != payloadHash))
                throw new TimeGrantException("TIME_GRANT_PAYLOAD_CONFLICT", 409, false);
            if (journal is not null && (journal.Scope.Identity != scope.Identity || journal.Scope.UserGuid != scope.UserGuid))
                throw new TimeGrantException("TIME_GRANT_RECONCILIATION_REQUIRED", 409, false);
            // With no journal, a transient prepared probe stands in and is stored only if the
            // reconcile matches.
            var probe = journal ?? new TimeGrantJournal(request, payloadHash, request.GrantPrefix(scope.Identity) + payloadHash, scope,
                "prepared", DateTimeOffset.UtcNow, null);
            var receipt = await _native.ReconcileAsync(probe, cancellationToken);
            if (receipt is not null && receipt.Matches(request) && (probe.Receipt is null || probe.Receipt == receipt))
            {
                _ledger.Write(probe with { Phase = "committed", Receipt = receipt });
                return receipt;
            }
            // Reconciliation is required when the journal is past prepared, another pending
            // journal owns the id, or a marker exists. Otherwise the grant is reported not found
            // with the flag true.
            return probe.Phase != "prepared"
                || journal is null && _ledger.HasPending(request.GrantId)
                || await _native.MarkerExistsAsync(probe, cancellationToken)
                    ? throw new TimeGrantException("TIME_GRANT_RECONCILIATION_REQUIRED", 409, false)
                    : throw new TimeGrantException("TIME_GRANT_NOT_FOUND", 404, true);
        }
        catch (TimeGrantException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch { throw new TimeGrantException("TIME_GRANT_STORAGE_UNAVAILABLE", 503, false); }
    }
}
