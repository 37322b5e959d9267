using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

/// <summary>
/// The sale rules both grants share: one order carrying the journal's marker, its invoice and
/// line, all for the grant's user, none voided or deleted, nothing charged and nothing paid.
/// </summary>
internal static class GrantSaleProof
{
    public static bool Holds(string marker, int userId, int branchId, ProductOrder order, Invoice invoice,
        InvoiceLine line, ProductOL? orderLine, decimal quantity, int invoicePaymentCount) =>
        orderLine is not null && orderLine.ProductOrderId == order.Id &&
        line.InvoiceId == invoice.Id && invoice.ProductOrderId == order.Id &&
        order.UserNote == marker && invoice.BranchId == branchId &&
        order.UserId == userId && invoice.UserId == userId && line.UserId == userId &&
        !order.IsVoided && !order.IsDeleted && !invoice.IsVoided && !line.IsVoided && !line.IsDeleted &&
        order.Total == 0m && order.PointsTotal == 0 && invoice.Total == 0m && invoice.PointsTotal == 0 &&
        line.Total == 0m && line.PointsTotal == 0 && orderLine.Total == 0m && orderLine.PointsTotal == 0 &&
        line.Quantity == quantity && orderLine.Quantity == quantity &&
        invoicePaymentCount == 0;
}

/// <summary>
/// Turns the rows found for a time grant into its receipt, or null when they do not prove it. The
/// fixed-time minutes are the quantity of the order and invoice lines.
/// </summary>
public static class TimeGrantProof
{
    public static TimeGrantReceipt? Validate(TimeGrantJournal journal, ProductOrder order, Invoice invoice,
        InvoiceLineTimeFixed? line, int invoicePaymentCount)
    {
        var request = journal.Request;
        if (line is null || !GrantSaleProof.Holds(journal.Marker, request.UserId, request.BranchId, order, invoice,
                line, line.OrderLine, request.Minutes, invoicePaymentCount))
            return null;
        return new TimeGrantReceipt(request.GrantId, request.UserId, request.BranchId, (int)line.Quantity,
            order.Id, invoice.Id, line.Id, invoice.Total, invoice.PointsTotal);
    }
}

/// <summary>
/// Turns the rows found for a product grant into its receipt, or null when they do not prove it.
/// A points award must equal the scope's; a credited award needs its own, unvoided transaction of
/// the same amount for the same user.
/// </summary>
public static class ProductGrantProof
{
    public static ProductGrantReceipt? Validate(ProductGrantJournal journal, ProductOrder order, Invoice invoice,
        InvoiceLineExtended? line, int invoicePaymentCount, PointTransaction? bonus, int bonusUseCount)
    {
        var request = journal.Request;
        // Kind 1 sells through a time line, every other kind through a product line.
        ProductOL? orderLine = (journal.Scope.ProductKind, line) switch
        {
            (1, InvoiceLineTime time) when time.ProductTimeId == request.ProductId && time.OrderLine?.ProductTimeId == request.ProductId => time.OrderLine,
            (not 1, InvoiceLineProduct product) when product.ProductId == request.ProductId && product.OrderLine?.ProductId == request.ProductId => product.OrderLine,
            _ => null,
        };
        if (line is null || !GrantSaleProof.Holds(journal.Marker, request.UserId, request.BranchId, order, invoice,
                line, orderLine, request.Quantity, invoicePaymentCount) ||
            line.PointsAward != journal.Scope.ExpectedPointsAward)
            return null;
        var credited = 0;
        if (line.PointsTransactionId is { } transactionId)
        {
            if (bonus is null || bonus.Id != transactionId || bonus.UserId != request.UserId || bonus.IsVoided ||
                bonus.Amount != line.PointsAward || bonusUseCount != 1)
                return null;
            credited = bonus.Amount;
        }
        return new ProductGrantReceipt(request.GrantId, request.UserId, request.BranchId, request.ProductId,
            (int)line.Quantity, order.Id, invoice.Id, line.Id, invoice.Total, invoice.PointsTotal, line.PointsAward, credited);
    }
}

/// <summary>
/// Which products may be granted: 1 for a time product, 0 for a plain product, -1 for any other
/// kind.
/// </summary>
public static class ProductGrantProductPolicy
{
    public static int Kind(ProductBase product) => product switch
    {
        ProductTime => 1,
        Product => 0,
        _ => -1,
    };
}

/// <summary>
/// The prepared cart holds exactly the grant: one cart for the user with the one entry added, and
/// nothing charged, no fee and the expected points award.
/// </summary>
public static class ProductGrantCartProof
{
    public static bool IsZero(CartStateModel state, ProductGrantRequest request, Guid entryId, int expectedPointsAward)
    {
        var carts = state.Carts.ToArray();
        if (state.Total != 0m || state.PointsTotal != 0 || state.FeeTotal != 0m || state.PointsAward != expectedPointsAward ||
            carts.Length != 1 || carts[0].UserId != request.UserId || carts[0].Total != 0m || carts[0].PointsTotal != 0)
            return false;
        var entries = carts[0].Entries.ToArray();
        return entries is [CartEntryProductModel entry] && entry.Id == entryId && entry.ProductId == request.ProductId &&
            entry.Quantity == request.Quantity;
    }
}
