/*
 * Builds a cart that hands the journal's product to its user for nothing. It creates the cart with
 * discounts disabled, attaches the user, adds the entry, zeroes its money and points prices and
 * stores the journal marker as a note. It then checks the cart state before returning the cart id.
 * On any failure it deletes the partly built cart and rethrows.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.Server.Services.Repositories;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

public static class ProductGrantCart
{
    public static async Task<Guid> PrepareAsync(
        ICartService carts,
        ProductGrantJournal journal,
        CancellationToken cancellationToken)
    {
        // Stays empty until creation succeeds, which tells the catch block whether there is a cart
        // to delete.
        var cartId = Guid.Empty;
        try
        {
            var created = await carts.CreateAsync(
                new()
                {
                    DisableDiscounts = true
                },
                cancellationToken);
            cartId = created.Id;

            await carts.AddUserAsync(cartId, journal.Request.UserId, cancellationToken);

            var entry = await ProductRewardPurchaseWindow.AddAsync(
                carts,
                cartId,
                journal,
                cancellationToken);
            // Both the money and points prices are zeroed so the grant charges neither.
            await carts.PriceAsync(cartId, entry.Id, 0m, cancellationToken);
            await carts.PointsPriceAsync(cartId, entry.Id, 0, cancellationToken);
            await carts.NoteAsync(cartId, journal.Request.UserId, journal.Marker, cancellationToken);

            // Re-reads the cart so the zero check runs against its stored state rather than the
            // values just sent.
            var state = await carts.StateAsync(cartId, cancellationToken);
            if (!ProductGrantCartProof.IsZero(
                    state,
                    journal.Request,
                    entry.Id,
                    journal.Scope.ExpectedPointsAward))
            {
                // A non-zero cart becomes a 400 error, and the catch below still removes the cart.
                throw new ProductGrantException(
                    "PRODUCT_GRANT_CART_NOT_ZERO",
                    400,
                    false);
            }

            return cartId;
        }
        catch
        {
            if (cartId != Guid.Empty)
            {
                try
                {
                    // CancellationToken.None lets cleanup run even after cancellation, and cleanup
                    // errors are swallowed so the original exception is the one rethrown.
                    await carts.DeleteAsync(cartId, CancellationToken.None);
                }
                catch
                {
                }
            }
            throw;
        }
    }
}
