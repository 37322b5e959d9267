/*
 * Grants a product to a member through the server's own cart and invoice pipeline, then later
 * proves the grant happened. ValidateScopeAsync checks shifts, register, branch, user and product
 * and captures them in a ProductGrantScope, including a hashed database identity. PrepareCartAsync
 * and ValidateCartScopeAsync check that stored scope again before a cart is built or accepted.
 * AcceptAsync and DiscardCartAsync finish or remove the cart. MarkerExistsAsync and ReconcileAsync
 * find orders by a note prefix and rebuild a receipt from the order, invoice, lines and point
 * transaction. Each database method opens its own non-proxy context and disposes it.
 */
using System.Net;
using System.Security.Cryptography;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Data;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

public sealed class NativeProductGrant(
    IGizmoDbContextProviderConcrete provider,
    ICartService carts,
    Gizmo.Server.Services.ShiftRequirementService shifts) : IProductGrantNative
{
    /// <summary>
    /// Single-bit flags read from ProductBase.OrderOptions with a bitwise AND, so any combination
    /// of other bits does not affect these two checks.
    /// </summary>
    private const int SaleRestrictedOption = 4;
    private const int MarkRequiredOption = 16;

    /// <summary>
    /// With forMutation true, a shift and register are ensured and the product must be sellable;
    /// with false, the current register and shift are only read and the product checks are looser.
    /// Every rejection is a ProductGrantException carrying a code and an HTTP status.
    /// </summary>
    public async Task<ProductGrantScope> ValidateScopeAsync(ProductGrantRequest request, bool forMutation, CancellationToken cancellationToken)
    {
        // Runs before any shift or database access, so an unsupported server fails with 503
        // without side effects.
        if (!NativeTimeGrantCompatibility.Supported)
            throw new ProductGrantException("PRODUCT_GRANT_UPGRADE_REQUIRED", 503, false);
        // Both the time-shift and cash-shift operator policies must be held; either one missing is
        // reported as Unauthorized.
        shifts.ThrowIfNotHeld(Gizmo.Server.Security.GizmoPolicies.TimeShiftOperator, HttpStatusCode.Unauthorized);
        shifts.ThrowIfNotHeld(Gizmo.Server.Security.GizmoPolicies.CashShiftOperator, HttpStatusCode.Unauthorized);
        using var db = provider.GetDbNonProxyContext();
        var operatorPositionId = shifts.ShiftOperatorEnsure();
        var values = forMutation ? await shifts.ShiftRegisterEnsureAsync(db, cancellationToken) : new ShiftRegisterValues(await shifts.RegisterAsync(db, cancellationToken), await shifts.ShiftAsync(db, cancellationToken));
        // A mutation without a positive shift id is rejected only when the branch has
        // fiscalization enabled; otherwise a null or zero shift id passes through into the scope.
        if (forMutation && !(values.ShiftId is > 0) && (await shifts.TaxValuesAsync(request.BranchId, db, cancellationToken)).IsFiscalizationEnabled) throw new ProductGrantException("PRODUCT_GRANT_SHIFT_REQUIRED", 400, false);
        if (!values.RegisterId.HasValue || values.RegisterId.Value <= 0)
            throw new ProductGrantException("PRODUCT_GRANT_REGISTER_REQUIRED", 400, false);
        var register = await db.Set<Register>().AsNoTracking()
            .SingleOrDefaultAsync(r => r.Id == values.RegisterId && !r.IsDeleted, cancellationToken);
        // A deleted register is not found and is treated the same as a register from another
        // branch.
        if (register is null || register.BranchId != request.BranchId)
            throw new ProductGrantException("PRODUCT_GRANT_BRANCH_MISMATCH", 403, false);
        // The check applies only when the caller's token carries a branchId claim. A claim that
        // does not parse as an integer is rejected like a different branch.
        var tokenBranch = shifts.User?.FindFirst("branchId")?.Value;
        if (tokenBranch is not null && (!int.TryParse(tokenBranch, out var tokenBranchId) || tokenBranchId != register.BranchId))
            throw new ProductGrantException("PRODUCT_GRANT_BRANCH_MISMATCH", 403, false);
        var user = await db.Set<UserMember>().AsNoTracking().Include(u => u.UserGroup)
            .SingleOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
        if (user is null || !ProductGrantUserPolicy.Allows(user.Guid, user.IsDeleted, user.IsDisabled, user.BranchId, request.BranchId, forMutation))
            throw new ProductGrantException("PRODUCT_GRANT_USER_UNAVAILABLE", 400, false);
        var product = await db.Set<ProductBase>().AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == request.ProductId, cancellationToken);
        // An empty product Guid is treated like a missing product, because the Guid is what the
        // later steps compare.
        if (product is null || product.Guid == Guid.Empty)
            throw new ProductGrantException("PRODUCT_GRANT_PRODUCT_UNAVAILABLE", 400, false);
        // A negative kind means the type is unsupported. ReconcileAsync later treats kind 1 as a
        // time product and every other kind as a regular product.
        var kind = ProductGrantProductPolicy.Kind(product);
        if (kind < 0)
            throw new ProductGrantException("PRODUCT_GRANT_PRODUCT_TYPE_UNSUPPORTED", 400, false);
        if (forMutation && product.IsDeleted) throw new ProductGrantException("PRODUCT_GRANT_PRODUCT_UNAVAILABLE", 400, false);
        if (forMutation && ((int)product.OrderOptions & SaleRestrictedOption) != 0) throw new ProductGrantException("PRODUCT_GRANT_SALE_RESTRICTED", 400, false);
        if (forMutation && ((int)product.OrderOptions & MarkRequiredOption) != 0) throw new ProductGrantException("PRODUCT_GRANT_MARK_REQUIRED", 400, false);
        if (forMutation && (product.Points ?? 0) < 0) throw new ProductGrantException("PRODUCT_GRANT_PRODUCT_UNAVAILABLE", 400, false);
        var identity = await DatabaseIdentityAsync(db, cancellationToken);
        return new ProductGrantScope(identity, user.Guid, operatorPositionId, register.Id, values.ShiftId, register.BranchId, product.Guid, kind, Math.Max(0, product.Points ?? 0));
    }
    /// <summary>
    /// Accepts only a SQL Server provider. It returns a hash of the data source, the database name
    /// and the service broker GUID, behind a versioned prefix, so a journal can tell whether it is
    /// looking at the same database.
    /// </summary>
    private static async Task<string> DatabaseIdentityAsync(DefaultDbContext db, CancellationToken cancellationToken)
    {
        if (db.Database.ProviderName?.Contains("SqlServer", StringComparison.OrdinalIgnoreCase) != true)
            throw new ProductGrantException("PRODUCT_GRANT_DATABASE_UNSUPPORTED", 503, false);
        var connection = db.Database.GetDbConnection();
        // Opens the connection only if it is closed and closes only what it opened here, so a
        // connection the context already had open stays open.
        var opened = connection.State != System.Data.ConnectionState.Open;
        if (opened) await connection.OpenAsync(cancellationToken);
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT service_broker_guid FROM sys.databases WHERE name = DB_NAME()";
            command.CommandTimeout = 15;
            // A result that is not a Guid, or is an empty Guid, counts as no identity and gives
            // 503.
            if (await command.ExecuteScalarAsync(cancellationToken) is not Guid id || id == Guid.Empty)
                throw new ProductGrantException("PRODUCT_GRANT_DATABASE_IDENTITY_UNAVAILABLE", 503, false);
            return ProductGrantRequest.Hash("gizmo-db.v1\n" + connection.DataSource + "\n" + connection.Database + "\n" + id.ToString("D"));
        }
        finally { if (opened) await connection.CloseAsync(); }
    }

    /// <summary>
    /// Reads the product again before the cart is built. A changed Guid or kind, or points that
    /// differ from the stored award, gives 409. Null points compare as 0.
    /// </summary>
    public async Task<Guid> PrepareCartAsync(ProductGrantJournal journal, CancellationToken cancellationToken)
    {
        using var db=provider.GetDbNonProxyContext();
        var product=await db.Set<ProductBase>().AsNoTracking().SingleAsync(p=>p.Id==journal.Request.ProductId,cancellationToken);
        if(product.Guid!=journal.Scope.ProductGuid||ProductGrantProductPolicy.Kind(product)!=journal.Scope.ProductKind)throw new ProductGrantException("PRODUCT_GRANT_SCOPE_CHANGED",409,false);
        if((product.Points??0)!=journal.Scope.ExpectedPointsAward)throw new ProductGrantException("PRODUCT_GRANT_SCOPE_CHANGED",409,false);
        return await ProductGrantCart.PrepareAsync(carts,journal,cancellationToken);
    }
    /// <summary>
    /// Reruns the full mutation validation and compares the new scope with the stored one. A change
    /// in shift, register, identity, user, product or award gives 409.
    /// </summary>
    public async Task ValidateCartScopeAsync(ProductGrantJournal journal,CancellationToken cancellationToken){var current=await ValidateScopeAsync(journal.Request,true,cancellationToken);if(current!=journal.Scope)throw new ProductGrantException("PRODUCT_GRANT_SCOPE_CHANGED",409,false);}
    /// <summary>
    /// Accepts the cart with an invoice and auto-complete, and without printing a receipt.
    /// </summary>
    public async Task AcceptAsync(Guid cartId, CancellationToken cancellationToken)
        => await carts.AcceptAsync(cartId, new CartAcceptModel { Invoice = true, AutoComplete = true, DisableReceiptPrinting=true }, cancellationToken);

    /// <summary>
    /// Uses CancellationToken.None, so the delete still runs when the caller's token has been
    /// cancelled.
    /// </summary>
    public async Task DiscardCartAsync(Guid cartId)
        => await carts.DeleteAsync(cartId, CancellationToken.None);

    public async Task<bool> MarkerExistsAsync(ProductGrantJournal journal, CancellationToken cancellationToken)
    {
        using var db = provider.GetDbNonProxyContext();
        // The prefix comes from the request and the database identity, so an order from another
        // database does not match.
        var prefix = journal.Request.GrantPrefix(journal.Scope.Identity);
        return await db.Set<ProductOrder>().AsNoTracking().AnyAsync(o => o.UserNote != null && o.UserNote.StartsWith(prefix), cancellationToken);
    }

    /// <summary>
    /// Returns null whenever any part of the stored evidence fails to match. It does not throw in
    /// those cases, so the caller can tell "not proven" apart from an error.
    /// </summary>
    public async Task<ProductGrantReceipt?> ReconcileAsync(ProductGrantJournal journal, CancellationToken cancellationToken)
    {
        using var db = provider.GetDbNonProxyContext();
        if (await DatabaseIdentityAsync(db, cancellationToken) != journal.Scope.Identity)
            return null;
        var actualUserGuid = await db.Set<UserMember>()
            .AsNoTracking()
            .Where(u=>u.Id==journal.Request.UserId)
            .Select(u=>u.Guid)
            .SingleOrDefaultAsync(cancellationToken);
        if (actualUserGuid != journal.Scope.UserGuid)
            return null;
        var product = await db.Set<ProductBase>().AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == journal.Request.ProductId, cancellationToken);
        if (product is null || product.Guid != journal.Scope.ProductGuid ||
            ProductGrantProductPolicy.Kind(product) != journal.Scope.ProductKind)
            return null;
        var prefix = journal.Request.GrantPrefix(journal.Scope.Identity);
        // Taking two rows is enough to detect a duplicate. Exactly one order must match, and its
        // full note must equal the journal marker, not just share the prefix.
        var orders = await db.Set<ProductOrder>().AsNoTracking()
            .Where(o => o.UserNote != null && o.UserNote.StartsWith(prefix)).Take(2).ToListAsync(cancellationToken);
        if (orders.Count != 1 || orders[0].UserNote != journal.Marker)
            return null;
        var order = orders[0];
        // Requires exactly one invoice for the order, one invoice line and one order line.
        // Anything else returns null.
        var invoices = await db.Set<Invoice>().AsNoTracking().Where(i=>i.ProductOrderId==order.Id).Take(2).ToListAsync(cancellationToken);
        if(invoices.Count!=1)return null;
        var invoice=invoices[0];
        if(await db.Set<InvoiceLine>().AsNoTracking().CountAsync(l=>l.InvoiceId==invoice.Id,cancellationToken)!=1||await db.Set<ProductOL>().AsNoTracking().CountAsync(l=>l.ProductOrderId==order.Id,cancellationToken)!=1)return null;
        var invoicePaymentCount=await db.Set<InvoicePayment>().AsNoTracking().CountAsync(p=>p.InvoiceId==invoice.Id,cancellationToken);
        // SingleOrDefault lets a missing typed line arrive as null, and ValidateProofAsync passes
        // that null on.
        if(journal.Scope.ProductKind==1){
            var timeLine=await db.Set<InvoiceLineTime>().AsNoTracking().Include(l=>l.OrderLine).SingleOrDefaultAsync(l=>l.InvoiceId==invoice.Id,cancellationToken);
            return await ValidateProofAsync(db,journal,order,invoice,timeLine,invoicePaymentCount,cancellationToken);
        }
        var productLine=await db.Set<InvoiceLineProduct>().AsNoTracking().Include(l=>l.OrderLine).SingleOrDefaultAsync(l=>l.InvoiceId==invoice.Id,cancellationToken);
        return await ValidateProofAsync(db,journal,order,invoice,productLine,invoicePaymentCount,cancellationToken);
    }
    /// <summary>
    /// When the line references a point transaction, loads that transaction and counts every
    /// invoice line that uses it. Both values go to ProductGrantProof.Validate, which decides
    /// whether a receipt is returned.
    /// </summary>
    private static async Task<ProductGrantReceipt?> ValidateProofAsync(DefaultDbContext db, ProductGrantJournal journal, ProductOrder order, Invoice invoice, InvoiceLineExtended? line, int invoicePaymentCount, CancellationToken cancellationToken)
    {
        PointTransaction? bonus = null;int bonusUseCount=0;
        if(line?.PointsTransactionId is {} transactionId){bonus=await db.Set<PointTransaction>().AsNoTracking().SingleOrDefaultAsync(p=>p.Id==transactionId,cancellationToken);bonusUseCount=await db.Set<InvoiceLine>().AsNoTracking().CountAsync(l=>l.PointsTransactionId==transactionId,cancellationToken);}
        return ProductGrantProof.Validate(journal, order, invoice, line, invoicePaymentCount, bonus, bonusUseCount);
    }
}
