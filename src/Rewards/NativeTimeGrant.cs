/*
 * Checks and carries out a zero-priced fixed-time grant through the server's cart service, then
 * later confirms from the database whether that grant's sale was recorded. ValidateScopeAsync
 * checks permissions, register, shift, branch and beneficiary, and returns a scope that carries a
 * hash identifying the database. PrepareCartAsync builds a cart tagged with the journal's marker,
 * ValidateCartScopeAsync rebuilds the scope and compares it with the journal's, and AcceptAsync
 * completes the sale. MarkerExistsAsync and ReconcileAsync find orders by the marker prefix, so a
 * grant can be recognized afterwards. Each database read opens its own non-proxy context, disposed
 * when its method ends.
 */
using System.Net;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Security;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

/// <summary>
/// The server-side adapter for a TimeGrant's zero-value native cart.  Every query is read-only; the
/// only mutations are cart create/add/price/note/delete on a new, empty cart followed by Accept.
/// </summary>
public sealed class NativeTimeGrant : ITimeGrantNative
{
    private readonly IGizmoDbContextProviderConcrete _provider;
    private readonly ICartService _carts;
    private readonly ShiftRequirementService _shifts;

    public NativeTimeGrant(IGizmoDbContextProviderConcrete provider,
        ICartService carts,
        ShiftRequirementService shifts)
        => (_provider, _carts, _shifts) = (provider, carts, shifts);

    /// <summary>
    /// With forMutation false, the register and shift are only read. With true,
    /// ShiftRegisterEnsureAsync is used and three more checks apply: a shift is needed where the
    /// branch has fiscalization, fixed time must not be disabled for the user, and a billed host
    /// group must exist. Each failure is a TimeGrantException carrying a code and an HTTP status.
    /// </summary>
    public async Task<TimeGrantScope> ValidateScopeAsync(TimeGrantRequest request, bool forMutation,
        CancellationToken cancellationToken)
    {
        if (!NativeTimeGrantCompatibility.Supported)
            throw new TimeGrantException("TIME_GRANT_UPGRADE_REQUIRED", 503);

        // The caller must hold both order-list policies; either one missing stops the call with
        // Unauthorized before any database work.
        _shifts.ThrowIfNotHeld(GizmoPolicies.OrdersList, HttpStatusCode.Unauthorized);
        _shifts.ThrowIfNotHeld(GizmoPolicies.OrderLinesList, HttpStatusCode.Unauthorized);

        using var db = _provider.GetDbNonProxyContext();
        var operatorId = _shifts.ShiftOperatorEnsure();

        ShiftRegisterValues values;
        if (forMutation)
            values = await _shifts.ShiftRegisterEnsureAsync(db, cancellationToken);
        else
            values = new ShiftRegisterValues(await _shifts.RegisterAsync(db, cancellationToken),
                await _shifts.ShiftAsync(db, cancellationToken));

        // "is not > 0" matches null as well as zero or negatives, so a null ShiftId leads to the
        // branch fiscalization check.
        if (forMutation && values.ShiftId is not > 0)
        {
            var branch = await _shifts.TaxValuesAsync(request.BranchId, db, cancellationToken);
            if (branch.IsFiscalizationEnabled)
                throw new TimeGrantException("TIME_GRANT_SHIFT_REQUIRED", 400);
        }
        // A register is required in both modes, unlike the shift.
        if (values.RegisterId is not > 0)
            throw new TimeGrantException("TIME_GRANT_REGISTER_REQUIRED", 400);

        var register = await db.Set<Register>().AsNoTracking()
            .SingleOrDefaultAsync(r => r.Id == values.RegisterId && !r.IsDeleted, cancellationToken);
        // The register must exist, not be deleted, and belong to the requested branch.
        if (register == null || register.BranchId != request.BranchId)
            throw new TimeGrantException("TIME_GRANT_BRANCH_MISMATCH", 403);
        // A branchId claim on the caller must parse as an integer equal to the register's branch.
        // A non-numeric claim such as "abc" is rejected like a mismatch, while an absent claim or
        // principal skips this check.
        var tokenBranch = _shifts.User?.FindFirst("branchId")?.Value;
        if (tokenBranch != null && (!int.TryParse(tokenBranch, out var tokenBranchId) || tokenBranchId != register.BranchId))
            throw new TimeGrantException("TIME_GRANT_BRANCH_MISMATCH", 403);

        var beneficiary = await db.Set<UserMember>().AsNoTracking()
            .Include(u => u.UserGroup)
            .SingleOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
        if (beneficiary == null ||
            !TimeGrantUserPolicy.Allows(beneficiary.Guid, beneficiary.IsDeleted, beneficiary.IsDisabled,
                beneficiary.BranchId, request.BranchId, forMutation))
            throw new TimeGrantException("TIME_GRANT_USER_UNAVAILABLE", 400);
        // The user's own BillingOptions win when not null; otherwise the group's apply. For
        // example, a null user value plus a group value with FixedTimeDisabled set rejects the
        // mutation.
        if (forMutation && ((beneficiary.BillingOptions ?? beneficiary.UserGroup.BillingOptions) &
            BillingOption.FixedTimeDisabled) != 0)
            throw new TimeGrantException("TIME_GRANT_FIXED_TIME_DISABLED", 400);

        // This is the lowest-Id host group in the branch that has a bill profile. FirstOrDefault
        // yields 0 when there is none, and only the mutation path rejects that.
        var pricingHostGroupId = await db.Set<HostGroup>().AsNoTracking()
            .Where(g => g.BranchId == request.BranchId && g.BillProfileId != null)
            .OrderBy(g => g.Id).Select(g => g.Id).FirstOrDefaultAsync(cancellationToken);
        if (forMutation && pricingHostGroupId <= 0)
            throw new TimeGrantException("TIME_GRANT_BILLING_PROFILE_REQUIRED", 400);

        // ValidateCartScopeAsync compares this returned scope with the copy stored in the journal.
        return new TimeGrantScope(await DatabaseIdentityAsync(db, cancellationToken), beneficiary.Guid,
            operatorId, register.Id, values.ShiftId, register.BranchId, pricingHostGroupId);
    }

    /// <summary>
    /// The database is named by hashing its data source, database name and SQL Server service
    /// broker GUID, so a journal's identity matches only the same database. Other providers, a
    /// non-Guid result or an empty GUID give 503.
    /// </summary>
    private static async Task<string> DatabaseIdentityAsync(DefaultDbContext db,
        CancellationToken cancellationToken)
    {
        if (db.Database.ProviderName?.Contains("SqlServer", StringComparison.OrdinalIgnoreCase) != true)
            throw new TimeGrantException("TIME_GRANT_DATABASE_UNSUPPORTED", 503);

        var connection = db.Database.GetDbConnection();
        // The connection is opened only if it was closed, and the finally block closes it only in
        // that case. An already open connection is left as it was.
        var opened = connection.State != ConnectionState.Open;
        if (opened)
            await connection.OpenAsync(cancellationToken);
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT service_broker_guid FROM sys.databases WHERE name = DB_NAME()";
            command.CommandTimeout = 15;
            if (await command.ExecuteScalarAsync(cancellationToken) is not Guid brokerGuid ||
                brokerGuid == Guid.Empty)
                throw new TimeGrantException("TIME_GRANT_DATABASE_IDENTITY_UNAVAILABLE", 503);

            // The fields are joined with newlines after a fixed prefix before hashing. The result
            // becomes Scope.Identity, which GrantPrefix uses for marker lookups.
            return TimeGrantRequest.Hash("gizmo-db.v1\n" + connection.DataSource + "\n" +
                connection.Database + "\n" + brokerGuid.ToString("D"));
        }
        finally
        {
            if (opened)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// The steps run in order: create a cart with discounts disabled, attach the user, add a
    /// fixed-time entry for the requested minutes priced by the scope's host group, set its price
    /// to 0, store the marker as the note, then read the state. That state must show zero totals,
    /// points and fees, and exactly one user cart belonging to the beneficiary.
    /// </summary>
    public async Task<Guid> PrepareCartAsync(TimeGrantJournal journal, CancellationToken cancellationToken)
    {
        // cartId stays Guid.Empty until CreateAsync returns, so the catch deletes only a cart that
        // exists.
        var cartId = Guid.Empty;
        try
        {
            var created = await _carts.CreateAsync(new CartCreateModel { DisableDiscounts = true }, cancellationToken);
            cartId = created.Id;
            await _carts.AddUserAsync(cartId, journal.Request.UserId, cancellationToken);

            var entry = await _carts.AddAsync(cartId, journal.Request.UserId, new CartEntryFixedTimeAddModel
            {
                Minutes = journal.Request.Minutes,
                HostGroupId = journal.Scope.PricingHostGroupId,
                StartDate = DateTime.UtcNow
            }, cancellationToken);
            // The zero price is confirmed after pricing.
            await _carts.PriceAsync(cartId, entry.Id, 0, cancellationToken);
            await _carts.NoteAsync(cartId, journal.Request.UserId, journal.Marker, cancellationToken);

            var state = await _carts.StateAsync(cartId, cancellationToken);
            var users = state.Carts.ToArray();
            if (state.Total != 0m || state.PointsTotal != 0 || state.PointsAward != 0 ||
                state.FeeTotal != 0m || users.Length != 1 || users[0].UserId != journal.Request.UserId ||
                users[0].Total != 0m || users[0].PointsTotal != 0)
                throw new TimeGrantException("TIME_GRANT_CART_NOT_ZERO", 400);
            return cartId;
        }
        catch
        {
            // A cart created here is discarded before the failure is rethrown.
            if (cartId != Guid.Empty)
                try { await DiscardCartAsync(cartId); } catch { }
            // Errors from deletion are swallowed, so the original exception is the one rethrown.
            throw;
        }
    }

    public async Task ValidateCartScopeAsync(TimeGrantJournal journal, CancellationToken cancellationToken)
    {
        // The scope is read again with mutation checks; any change aborts the grant.
        var current = await ValidateScopeAsync(journal.Request, true, cancellationToken);
        if (current != journal.Scope)
            throw new TimeGrantException("TIME_GRANT_SCOPE_CHANGED", 409);
    }

    /// <summary>
    /// The order that results keeps the marker note that MarkerExistsAsync and ReconcileAsync
    /// search for.
    /// </summary>
    public async Task AcceptAsync(Guid cartId, CancellationToken cancellationToken)
        => await _carts.AcceptAsync(cartId, new CartAcceptModel
        {
            Invoice = true,
            AutoComplete = true,
            DisableReceiptPrinting = true
        }, cancellationToken);

    /// <summary>
    /// CancellationToken.None lets the delete run even after the request token is cancelled.
    /// </summary>
    public async Task DiscardCartAsync(Guid cartId)
        => await _carts.DeleteAsync(cartId, CancellationToken.None);

    /// <summary>
    /// This is a prefix match, so any order whose note begins with the grant prefix counts. The
    /// exact marker comparison happens only in ReconcileAsync.
    /// </summary>
    public async Task<bool> MarkerExistsAsync(TimeGrantJournal journal, CancellationToken cancellationToken)
    {
        using var db = _provider.GetDbNonProxyContext();
        var prefix = journal.Request.GrantPrefix(journal.Scope.Identity);
        return await db.Set<ProductOrder>().AsNoTracking().AnyAsync(
            o => o.UserNote != null && o.UserNote.StartsWith(prefix), cancellationToken);
    }

    /// <summary>
    /// Returns null rather than throwing when the database identity or beneficiary Guid differs
    /// from the journal, or when the sale is not exactly one order with the exact marker, one
    /// invoice, one invoice line and one order line. Checks after that are handed to
    /// TimeGrantProof.Validate together with the payment count.
    /// </summary>
    public async Task<TimeGrantReceipt> ReconcileAsync(TimeGrantJournal journal, CancellationToken cancellationToken)
    {
        using var db = _provider.GetDbNonProxyContext();
        if (await DatabaseIdentityAsync(db, cancellationToken) != journal.Scope.Identity)
            return null;
        var beneficiaryGuid = await db.Set<UserMember>().AsNoTracking()
            .Where(u => u.Id == journal.Request.UserId).Select(u => u.Guid).SingleOrDefaultAsync(cancellationToken);
        if (beneficiaryGuid != journal.Scope.UserGuid)
            return null;

        var prefix = journal.Request.GrantPrefix(journal.Scope.Identity);
        var orders = await db.Set<ProductOrder>().AsNoTracking()
            .Where(o => o.UserNote != null && o.UserNote.StartsWith(prefix)).Take(2).ToListAsync(cancellationToken);
        // The bounded Take(2) detects an ambiguous pair without materializing a user's history.
        if (orders.Count != 1 || orders[0].UserNote != journal.Marker)
            return null;
        var order = orders[0];
        // Take(2) again tells one invoice apart from several without loading them all.
        var invoices = await db.Set<Invoice>().AsNoTracking().Where(i => i.ProductOrderId == order.Id)
            .Take(2).ToListAsync(cancellationToken);
        if (invoices.Count != 1)
            return null;
        var invoice = invoices[0];
        // A second invoice line or order line disqualifies the sale as a valid Time Grant.
        if (await db.Set<InvoiceLine>().AsNoTracking().CountAsync(l => l.InvoiceId == invoice.Id,
            cancellationToken) != 1)
            return null;
        if (await db.Set<ProductOL>().AsNoTracking().CountAsync(l => l.ProductOrderId == order.Id,
            cancellationToken) != 1)
            return null;
        var invoicePaymentCount = await db.Set<InvoicePayment>().AsNoTracking()
            .CountAsync(p => p.InvoiceId == invoice.Id, cancellationToken);
        // This can be null when the invoice has no fixed-time line, and it is passed to Validate
        // either way.
        var line = await db.Set<InvoiceLineTimeFixed>().AsNoTracking().Include(l => l.OrderLine)
            .SingleOrDefaultAsync(l => l.InvoiceId == invoice.Id, cancellationToken);
        return TimeGrantProof.Validate(journal, order, invoice, line, invoicePaymentCount);
    }
}
