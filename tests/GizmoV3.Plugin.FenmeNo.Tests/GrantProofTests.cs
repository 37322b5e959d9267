/*
 * Checks the validators that decide whether database sale rows prove a grant journal. A time proof
 * yields a receipt only for a free, unpaid, unvoided sale whose order note carries the journal's
 * marker, for the same user, branch and minute count. A product proof additionally checks the line
 * kind, product, quantity and the point transaction that credited the award. Further tests check
 * which product types have a grant kind, and when a cart state counts as the single free entry of
 * a grant. Each case changes one field of an intact sale, so a failure points to the single check
 * that rejected it.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using GizmoV3.Plugin.FenmeNo.Rewards;

namespace GizmoV3.Plugin.FenmeNo.Tests;

public sealed class GrantProofTests
{
    /// <summary>
    /// Builds order 10 with invoice 20 for user 1 in branch 1. The marker goes in the order's user
    /// note, where the proof looks for it.
    /// </summary>
    private static (ProductOrder Order, Invoice Invoice) Sale(string marker)
        => (new ProductOrder { Id = 10, UserId = 1, UserNote = marker, BranchId = 1 }, new Invoice { Id = 20, ProductOrderId = 10, UserId = 1, BranchId = 1 });

    [Theory]
    [InlineData("intact", true)]
    [InlineData("no-line", false)]
    [InlineData("order-line-of-other-order", false)]
    [InlineData("line-of-other-invoice", false)]
    [InlineData("invoice-of-other-order", false)]
    [InlineData("other-marker", false)]
    [InlineData("other-user", false)]
    [InlineData("other-branch", false)]
    [InlineData("voided-order", false)]
    [InlineData("deleted-line", false)]
    [InlineData("charged", false)]
    [InlineData("points-charged", false)]
    [InlineData("paid", false)]
    [InlineData("other-minutes", false)]
    public void TimeProofNeedsOneFreeUnpaidSaleOfTheMinutes(string rows, bool proves)
    {
        // The "accepting" phase is the one the proof is checked in, and the journal requests 30
        // minutes.
        var journal = GrantLedgerTests.TimeJournal("grant-proof-000001", "accepting");
        var (order, invoice) = Sale(journal.Marker);
        var line = new InvoiceLineTimeFixed { Id = 30, InvoiceId = 20, UserId = 1, Quantity = 30, OrderLine = new ProductOLTimeFixed { Id = 40, ProductOrderId = 10, Quantity = 30 } };
        // The number of payments found for the sale; any nonzero count means the sale was paid.
        var payments = 0;
        switch (rows)
        {
            // A null line models a sale with no time line at all.
            case "no-line": line = null; break;
            case "order-line-of-other-order": line.OrderLine.ProductOrderId = 11; break;
            case "line-of-other-invoice": line.InvoiceId = 21; break;
            case "invoice-of-other-order": invoice.ProductOrderId = 11; break;
            case "other-marker": order.UserNote += "0"; break;
            case "other-user": line.UserId = 2; break;
            case "other-branch": invoice.BranchId = 2; break;
            case "voided-order": order.IsVoided = true; break;
            case "deleted-line": line.IsDeleted = true; break;
            case "charged": invoice.Total = 1; break;
            case "points-charged": order.PointsTotal = 5; break;
            case "paid": payments = 1; break;
            // The line and its order line are both set to 31, so they still agree with each other
            // and only the minute count differs from the request.
            case "other-minutes": line.Quantity = line.OrderLine.Quantity = 31; break;
        }
        var receipt = TimeGrantProof.Validate(journal, order, invoice, line, payments);
        // The receipt repeats the request values 1, 1 and 30, followed by the order, invoice and
        // line ids 10, 20 and 30.
        Assert.Equal(proves ? new TimeGrantReceipt("grant-proof-000001", 1, 1, 30, 10, 20, 30, 0, 0) : null, receipt);
    }

    [Theory]
    [InlineData("credited", 5)]
    [InlineData("not-credited", 0)]
    [InlineData("plain-product", 5)]
    [InlineData("product-line-for-time-kind", null)]
    [InlineData("other-product", null)]
    [InlineData("order-line-of-other-product", null)]
    [InlineData("quantity-2", null)]
    [InlineData("other-award", null)]
    [InlineData("bonus-missing", null)]
    [InlineData("bonus-voided", null)]
    [InlineData("bonus-of-other-user", null)]
    [InlineData("bonus-amount", null)]
    [InlineData("bonus-shared", null)]
    public void ProductProofChecksLineKindProductQuantityAndAwardedPoints(string rows, int? credited)
    {
        // The request is for product 7, with a 64-character grant id.
        var request = new ProductGrantRequest(new string('b', 64), 1, 1, 7);
        // The value chosen by rows is the grant kind: 0 for a plain product and 1 for a time
        // product, as ProductGrantProductPolicy.Kind returns. The final 5 matches the line's
        // points award and the bonus amount.
        var journal = GrantLedgerTests.ProductJournal(request, new ProductGrantScope(GrantLedgerTests.Identity, Guid.NewGuid(), 100, 1, 2, 1, Guid.NewGuid(), rows == "plain-product" ? 0 : 1, 5));
        var (order, invoice) = Sale(journal.Marker);
        // The "product-line-for-time-kind" case pairs a plain product line with kind 1, so the
        // kind check must reject it.
        InvoiceLineExtended line = rows is "plain-product" or "product-line-for-time-kind"
            ? new InvoiceLineProduct { ProductId = 7, OrderLine = new ProductOLProduct { ProductId = 7, ProductOrderId = 10, Quantity = 1 } }
            : new InvoiceLineTime { ProductTimeId = 7, OrderLine = new ProductOLTime { ProductTimeId = 7, ProductOrderId = 10, Quantity = 1 } };
        (line.Id, line.InvoiceId, line.UserId, line.Quantity, line.PointsAward, line.PointsTransactionId) = (30, 20, 1, 1, 5, rows == "not-credited" ? null : (int?)50);
        // Transaction 50 is the one the line's PointsTransactionId refers to. The "bonus-missing"
        // case gives no transaction even though the line still names id 50.
        PointTransaction? bonus = rows == "bonus-missing" ? null : new PointTransaction { Id = 50, UserId = 1, Amount = 5 };
        // Counts the lines that use the transaction. A value of 2 means the points were shared
        // with another line, and the proof is refused.
        var uses = 1;
        switch (rows)
        {
            // These cases only run with the time line built above, so the casts match the line's
            // type.
            case "other-product": ((InvoiceLineTime)line).ProductTimeId = 8; break;
            case "order-line-of-other-product": ((InvoiceLineTime)line).OrderLine.ProductTimeId = 8; break;
            case "quantity-2": line.Quantity = ((InvoiceLineTime)line).OrderLine.Quantity = 2; break;
            // The line and the transaction agree at 4, but the scope expects 5.
            case "other-award": line.PointsAward = bonus!.Amount = 4; break;
            case "bonus-voided": bonus!.IsVoided = true; break;
            case "bonus-of-other-user": bonus!.UserId = 2; break;
            case "bonus-amount": bonus!.Amount = 6; break;
            case "bonus-shared": uses = 2; break;
        }
        var receipt = ProductGrantProof.Validate(journal, order, invoice, line, 0, bonus, uses);
        // The award of 5 is recorded either way. The last value is the points actually credited: 5
        // when the line points at transaction 50, and 0 when it has none.
        Assert.Equal(credited is null ? null : new ProductGrantReceipt(request.GrantId, 1, 1, 7, 1, 10, 20, 30, 0, 0, 5, credited.Value), receipt);
    }

    /// <summary>
    /// Kind returns 1 for a time product, 0 for a plain product and -1 for a bundle, which has no
    /// grant kind.
    /// </summary>
    [Theory]
    [InlineData("time", 1)]
    [InlineData("product", 0)]
    [InlineData("bundle", -1)]
    public void OnlyTimeAndPlainProductsHaveAGrantKind(string type, int kind)
        => Assert.Equal(kind, ProductGrantProductPolicy.Kind(type switch { "time" => new ProductTime(), "product" => new Product(), _ => new ProductBundle() }));

    [Theory]
    [InlineData("intact", true)]
    [InlineData("total", false)]
    [InlineData("points-total", false)]
    [InlineData("fee", false)]
    [InlineData("award", false)]
    [InlineData("two-carts", false)]
    [InlineData("other-user", false)]
    [InlineData("user-total", false)]
    [InlineData("two-entries", false)]
    [InlineData("other-entry", false)]
    [InlineData("other-product", false)]
    [InlineData("quantity", false)]
    [InlineData("fixed-time-entry", false)]
    public void CartProofNeedsTheOneFreeEntryOfTheGrant(string state, bool zero)
    {
        var request = new ProductGrantRequest(new string('b', 64), 1, 1, 7);
        var entryId = Guid.NewGuid();
        // The intact cart holds exactly one entry: product 7, quantity 1, with the id the grant
        // expects.
        var entry = new CartEntryProductModel { Id = entryId, ProductId = 7, Quantity = 1 };
        var cart = new UserCartStateModel { UserId = 1, Entries = [entry] };
        // All totals stay at zero, and the cart's points award of 5 matches the value passed to
        // IsZero.
        var model = new CartStateModel { Carts = [cart], PointsAward = 5 };
        switch (state)
        {
            case "total": model.Total = 1; break;
            case "points-total": model.PointsTotal = 1; break;
            case "fee": model.FeeTotal = 1; break;
            case "award": model.PointsAward = 4; break;
            // Adding a second cart for another user fails even though that cart is empty.
            case "two-carts": model.Carts = [cart, new UserCartStateModel { UserId = 2 }]; break;
            case "other-user": cart.UserId = 2; break;
            case "user-total": cart.Total = 1; break;
            case "two-entries": cart.Entries = [entry, new CartEntryProductModel { Id = Guid.NewGuid(), ProductId = 7, Quantity = 1 }]; break;
            // A new entry id no longer matches entryId, even though the product and quantity are
            // unchanged.
            case "other-entry": entry.Id = Guid.NewGuid(); break;
            case "other-product": entry.ProductId = 8; break;
            case "quantity": entry.Quantity = 2; break;
            // The entry keeps the expected id but is a fixed-time entry, so the entry type is
            // checked as well.
            case "fixed-time-entry": cart.Entries = [new CartEntryFixedTimeModel { Id = entryId, Quantity = 1 }]; break;
        }
        Assert.Equal(zero, ProductGrantCartProof.IsZero(model, request, entryId, 5));
    }
}
