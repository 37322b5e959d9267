// Stand-in for the host's point-of-sale cart (Gizmo.Server.Services.Repositories.CartService and its
// private CartState), the product cache (Gizmo.Server.Services.ProductEntityCacheService) and the
// user product lookup (IUserProductsService). Prices come from the product, the user's group
// discounts and the pay type; fixed time has no billing rates here, so its list price is 0.
using System.Collections.Concurrent;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Server.Services
{
    /// <summary>Answers from its dictionary first and loads a missing value once.</summary>
    public abstract class CachingServiceBase<TKey, TValue> where TKey : notnull
    {
        private ConcurrentDictionary<TKey, TValue> _cache = new();

        protected async ValueTask<TValue?> GetOrLoadAsync(TKey key, Func<TKey, CancellationToken, Task<TValue?>> load, CancellationToken cancellationToken)
        {
            if (_cache.TryGetValue(key, out var value)) return value;
            value = await load(key, cancellationToken);
            return value is null ? value : _cache.GetOrAdd(key, value);
        }
    }

    /// <summary>Products with their period, cached for the life of one cart (registered transient).</summary>
    public class ProductEntityCacheService(IGizmoDbContextProviderConcrete provider) : CachingServiceBase<int, ProductBase>
    {
        public ValueTask<ProductBase?> GetAsync(int id, CancellationToken cancellationToken) => GetOrLoadAsync(id, async (key, token) =>
        {
            using var db = provider.GetDbNonProxyContext();
            return await db.Products.AsNoTracking().Include(p => p.Period).SingleOrDefaultAsync(p => p.Id == key, token);
        }, cancellationToken);
    }
}

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserProductsService
    {
        Task<UserProductModel> GetUserProductByIdAsync(int userId, int hostGroupId, int productId, CancellationToken cancellationToken);
    }

    public sealed class UserProductsService(IGizmoDbContextProviderConcrete provider) : IUserProductsService
    {
        public async Task<UserProductModel> GetUserProductByIdAsync(int userId, int hostGroupId, int productId, CancellationToken cancellationToken)
        {
            using var db = provider.GetDbNonProxyContext();
            var user = await db.UsersMember.AsNoTracking().SingleOrDefaultAsync(u => u.Id == userId, cancellationToken)
                ?? throw new KeyNotFoundException($"User {userId} does not exist.");
            var product = await db.Products.AsNoTracking().Include(p => p.DisallowedUserGroups).Include(p => p.HiddenHostGroups)
                .SingleOrDefaultAsync(p => p.Id == productId, cancellationToken) ?? throw new KeyNotFoundException($"Product {productId} does not exist.");
            return new UserProductModel
            {
                Id = product.Id,
                IsDeleted = product.IsDeleted,
                IsRestrictedForGuest = user is UserGuest && product.OrderOptions.HasFlag(OrderOptionType.NotOrderedByGuest),
                IsRestrictedForUserGroup = product.DisallowedUserGroups.Any(g => g.UserGroupId == user.UserGroupId && g.IsDisallowed),
                HiddenHostGroups = product.HiddenHostGroups.Where(h => h.IsHidden).Select(h => h.HostGroupId).ToArray(),
                PointsPrice = product.PointsPrice,
            };
        }
    }

    public interface ICartService
    {
        Task<CartModel> CreateAsync(CartCreateModel model, CancellationToken cancellationToken);
        Task AddUserAsync(Guid cartId, int userId, CancellationToken cancellationToken);
        Task<CartEntryAddResultModel> AddAsync(Guid cartId, int userId, CartEntryFixedTimeAddModel model, CancellationToken cancellationToken);
        Task<CartEntryAddResultModel> AddAsync(Guid cartId, int userId, CartEntryProductAddModel model, CancellationToken cancellationToken);
        /// <summary>Adds to the cart's only user.</summary>
        Task<CartEntryAddResultModel> AddProductAsync(Guid cartId, CartEntryProductAddModel model, CancellationToken cancellationToken);
        Task PriceAsync(Guid cartId, Guid entryId, decimal unitPrice, CancellationToken cancellationToken);
        Task PointsPriceAsync(Guid cartId, Guid entryId, int unitPointsPrice, CancellationToken cancellationToken);
        Task PayTypeAsync(Guid cartId, Guid entryId, OrderLinePayType payType, CancellationToken cancellationToken);
        Task NoteAsync(Guid cartId, int userId, string note, CancellationToken cancellationToken);
        Task<CartStateModel> StateAsync(Guid cartId, CancellationToken cancellationToken);
        Task AcceptAsync(Guid cartId, CartAcceptModel model, CancellationToken cancellationToken);
        Task DeleteAsync(Guid cartId, CancellationToken cancellationToken);
    }

    public static class CartServiceExtensions
    {
        /// <summary>Opens a cart for one user.</summary>
        public static async Task<CartModel> CreateAsync(this ICartService carts, int userId, CancellationToken cancellationToken)
        {
            var cart = await carts.CreateAsync(new CartCreateModel(), cancellationToken);
            await carts.AddUserAsync(cart.Id, userId, cancellationToken);
            return cart;
        }
    }

    /// <summary>Open carts by id; an operator's cart is tied to the operator's register and shift.</summary>
    public sealed class CartService(IServiceProvider services, IGizmoDbContextProviderConcrete provider, ShiftRequirementService shifts) : ICartService
    {
        private readonly ConcurrentDictionary<Guid, CartState> _carts = new();

        private ValueTask<CartState> GetCartOrThrowAsync(Guid cartId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _carts.TryGetValue(cartId, out var cart) ? ValueTask.FromResult(cart) : throw new CartException(CartErrorCode.NotFound);
        }

        public async Task<CartModel> CreateAsync(CartCreateModel model, CancellationToken cancellationToken)
        {
            var cart = ActivatorUtilities.CreateInstance<CartState>(services);
            cart.Id = Guid.NewGuid();
            cart.DisableDiscounts = model.DisableDiscounts;
            cart.Source = OrderSource.Client;
            using (var db = provider.GetDbNonProxyContext())
            {
                if (await shifts.RegisterAsync(db, cancellationToken) is int registerId)
                {
                    cart.RegisterId = registerId;
                    cart.ShiftId = await shifts.ShiftAsync(db, cancellationToken);
                    cart.BranchId = await db.Set<Register>().Where(r => r.Id == registerId).Select(r => r.BranchId).SingleAsync(cancellationToken);
                    cart.Source = OrderSource.Operator;
                }
            }
            _carts[cart.Id] = cart;
            return new CartModel { Id = cart.Id };
        }

        public async Task AddUserAsync(Guid cartId, int userId, CancellationToken cancellationToken)
            => await (await GetCartOrThrowAsync(cartId, cancellationToken)).UserAddAsync(userId, null, cancellationToken, false);

        public async Task<CartEntryAddResultModel> AddAsync(Guid cartId, int userId, CartEntryFixedTimeAddModel model, CancellationToken cancellationToken)
            => await (await GetCartOrThrowAsync(cartId, cancellationToken)).AddAsync(userId, model, cancellationToken);

        public async Task<CartEntryAddResultModel> AddAsync(Guid cartId, int userId, CartEntryProductAddModel model, CancellationToken cancellationToken)
            => await (await GetCartOrThrowAsync(cartId, cancellationToken)).AddAsync(userId, model, cancellationToken);

        public async Task<CartEntryAddResultModel> AddProductAsync(Guid cartId, CartEntryProductAddModel model, CancellationToken cancellationToken)
        {
            var cart = await GetCartOrThrowAsync(cartId, cancellationToken);
            var users = cart.Carts.Keys.ToArray();
            return users.Length == 1 ? await cart.AddAsync(users[0], model, cancellationToken) : throw new CartException(CartErrorCode.UserUnavailable);
        }

        public async Task PriceAsync(Guid cartId, Guid entryId, decimal unitPrice, CancellationToken cancellationToken)
            => await (await GetCartOrThrowAsync(cartId, cancellationToken)).EditAsync(entryId, e => e.UnitPrice = unitPrice >= 0 ? unitPrice : throw new CartException(CartErrorCode.InvalidEntry), cancellationToken);

        public async Task PointsPriceAsync(Guid cartId, Guid entryId, int unitPointsPrice, CancellationToken cancellationToken)
            => await (await GetCartOrThrowAsync(cartId, cancellationToken)).EditAsync(entryId, e => ((e as CartEntryStateProduct)
                ?? throw new CartException(CartErrorCode.InvalidEntry)).UnitPointsPrice = unitPointsPrice >= 0 ? unitPointsPrice : throw new CartException(CartErrorCode.InvalidEntry), cancellationToken);

        public async Task PayTypeAsync(Guid cartId, Guid entryId, OrderLinePayType payType, CancellationToken cancellationToken)
            => await (await GetCartOrThrowAsync(cartId, cancellationToken)).PayTypeAsync(entryId, payType, cancellationToken);

        public async Task NoteAsync(Guid cartId, int userId, string note, CancellationToken cancellationToken)
        {
            var cart = await GetCartOrThrowAsync(cartId, cancellationToken);
            (cart.Carts.TryGetValue(userId, out var user) ? user : throw new CartException(CartErrorCode.UserUnavailable)).Note = note;
        }

        public async Task<CartStateModel> StateAsync(Guid cartId, CancellationToken cancellationToken)
            => await (await GetCartOrThrowAsync(cartId, cancellationToken)).StateAsync(cancellationToken);

        public async Task AcceptAsync(Guid cartId, CartAcceptModel model, CancellationToken cancellationToken)
        {
            await (await GetCartOrThrowAsync(cartId, cancellationToken)).AcceptAsync(model, cancellationToken);
            if (_carts.TryRemove(cartId, out var accepted)) accepted.Close();
        }

        /// <summary>Unknown or already accepted carts are ignored.</summary>
        public Task DeleteAsync(Guid cartId, CancellationToken cancellationToken)
        {
            if (_carts.TryRemove(cartId, out var cart)) cart.Close();
            return Task.CompletedTask;
        }
    }

    internal abstract class CartEntryState
    {
        public Guid Id { get; } = Guid.NewGuid();
        public decimal Quantity { get; set; } = 1;
        public decimal UnitListPrice { get; set; }
        /// <summary>A price set on the entry; it replaces the list price and its discounts.</summary>
        public decimal? UnitPrice { get; set; }
        public OrderLinePayType PayType { get; set; }
    }

    internal sealed class CartEntryStateProduct : CartEntryState
    {
        public int ProductId { get; set; }
        public bool IsTime { get; set; }
        public int? UnitPointsListPrice { get; set; }
        public int? UnitPointsPrice { get; set; }
        public PurchaseOptionType PurchaseOptions { get; set; }
        /// <summary>Points the product awards per unit.</summary>
        public int Points { get; set; }
    }

    internal sealed class CartEntryStateFixedTime : CartEntryState
    {
        public int Minutes { get; set; }
        public int HostGroupId { get; set; }
        public DateTime StartDate { get; set; }
    }

    internal sealed class UserCartState
    {
        public int UserId { get; set; }
        public int BranchId { get; set; }
        public int UserGroupId { get; set; }
        public int? HostId { get; set; }
        public string? Note { get; set; }
        public IReadOnlyList<Discount> Discounts { get; set; } = [];
        public ConcurrentDictionary<Guid, CartEntryState> Entries { get; } = new();
    }

    /// <summary>One cart: its users, their entries and the payments taken.</summary>
    internal sealed class CartState(IGizmoDbContextProviderConcrete provider, ProductEntityCacheService productEntityCacheService)
    {
        private ProductEntityCacheService _productEntityCacheService = productEntityCacheService;
        private readonly ConcurrentDictionary<int, PaymentCreateModel> _payments = new();
        private CancellationTokenSource _refreshCancellation = new();
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        public Guid Id { get; set; }
        public int BranchId { get; set; }
        public int? HostId { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        public OrderSource Source { get; set; }
        public bool DisableDiscounts { get; set; }
        public ConcurrentDictionary<int, UserCartState> Carts { get; } = new();

        private record struct Line(CartEntryState Entry, decimal UnitPrice, int? UnitPointsPrice, decimal Total, int PointsTotal, int PointsAward);

        private async ValueTask<T> LockedAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
        {
            await _semaphore.WaitAsync(cancellationToken);
            try
            {
                if (_refreshCancellation.IsCancellationRequested) throw new CartException(CartErrorCode.NotFound);
                return await action();
            }
            finally { _semaphore.Release(); }
        }

        /// <summary>Ends the cart: later calls fail as for an unknown cart.</summary>
        public void Close() => _refreshCancellation.Cancel();

        public ValueTask<UserCartState> UserAddAsync(int userId, int? hostId, CancellationToken cancellationToken, bool recalculate) => LockedAsync(async () =>
        {
            using var db = provider.GetDbNonProxyContext();
            var user = await db.UsersMember.AsNoTracking()
                .Include(u => u.UserGroup).ThenInclude(g => g!.DiscountGroup).ThenInclude(g => g!.Discounts).ThenInclude(d => d.Discount).ThenInclude(d => d.Branches)
                .SingleOrDefaultAsync(u => u.Id == userId && !u.IsDeleted && !u.IsDisabled, cancellationToken)
                ?? throw new CartException(CartErrorCode.UserUnavailable);
            // A cart opened without a register takes its branch and host from the user's session.
            if (BranchId <= 0)
            {
                var session = await db.Sessions.AsNoTracking().Where(s => s.UserId == userId && s.State == GizmoDALModelTypes.SessionTypes.UserSessionState.Active)
                    .OrderBy(s => s.Id).FirstOrDefaultAsync(cancellationToken);
                BranchId = session?.BranchId ?? user.BranchId ?? throw new CartException(CartErrorCode.UserUnavailable);
                HostId ??= session?.HostId;
            }
            var userCart = Carts.GetOrAdd(userId, _ => new UserCartState { UserId = userId });
            (userCart.BranchId, userCart.UserGroupId, userCart.HostId) = (BranchId, user.UserGroupId ?? 0, hostId ?? HostId);
            userCart.Discounts = user.UserGroup?.DiscountGroup?.Discounts.Select(d => d.Discount)
                .Where(d => !d.IsDeleted && !d.IsDisabled && d.Branches.Any(b => b.BranchId == BranchId && b.IsEnabled)).ToArray() ?? [];
            if (recalculate) ValidatePayments();
            return userCart;
        }, cancellationToken);

        public ValueTask<CartEntryAddResultModel> AddAsync(int userId, CartEntryProductAddModel model, CancellationToken cancellationToken) => LockedAsync(async () =>
        {
            var userCart = Carts.TryGetValue(userId, out var found) ? found : throw new CartException(CartErrorCode.UserUnavailable);
            var product = await _productEntityCacheService.GetAsync(model.ProductId, cancellationToken);
            if (product is null || product.IsDeleted) throw new CartException(CartErrorCode.ProductUnavailable);
            if (model.Quantity <= 0 || model.EntryType == (int)CartEntryType.ProductTimeBalance && product is not ProductTime)
                throw new CartException(CartErrorCode.InvalidEntry);
            var entry = new CartEntryStateProduct
            {
                ProductId = product.Id, IsTime = product is ProductTime, Quantity = model.Quantity, UnitListPrice = product.Price,
                UnitPointsListPrice = product.PointsPrice, PurchaseOptions = product.PurchaseOptions, Points = Math.Max(0, product.Points ?? 0),
                // Money and points are both charged when the product asks for both.
                PayType = product.PurchaseOptions == PurchaseOptionType.And && product.PointsPrice is not null ? OrderLinePayType.Mixed : OrderLinePayType.Cash,
            };
            userCart.Entries[entry.Id] = entry;
            return new CartEntryAddResultModel { Id = entry.Id };
        }, cancellationToken);

        public ValueTask<CartEntryAddResultModel> AddAsync(int userId, CartEntryFixedTimeAddModel model, CancellationToken cancellationToken) => LockedAsync(async () =>
        {
            var userCart = Carts.TryGetValue(userId, out var found) ? found : throw new CartException(CartErrorCode.UserUnavailable);
            using var db = provider.GetDbNonProxyContext();
            if (model.Minutes <= 0 || !await db.HostGroups.AnyAsync(g => g.Id == model.HostGroupId && g.BranchId == BranchId && g.BillProfileId != null, cancellationToken))
                throw new CartException(CartErrorCode.InvalidEntry);
            var entry = new CartEntryStateFixedTime { Minutes = model.Minutes, HostGroupId = model.HostGroupId, StartDate = model.StartDate };
            userCart.Entries[entry.Id] = entry;
            return new CartEntryAddResultModel { Id = entry.Id };
        }, cancellationToken);

        public ValueTask<bool> EditAsync(Guid entryId, Action<CartEntryState> edit, CancellationToken cancellationToken) => LockedAsync(() =>
        {
            edit(Carts.Values.Select(u => u.Entries.GetValueOrDefault(entryId)).FirstOrDefault(e => e is not null) ?? throw new CartException(CartErrorCode.EntryNotFound));
            return Task.FromResult(true);
        }, cancellationToken);

        public async ValueTask PayTypeAsync(Guid entryId, OrderLinePayType payType, CancellationToken cancellationToken)
            => await EditAsync(entryId, entry => entry.PayType = payType == OrderLinePayType.Cash ||
                entry is CartEntryStateProduct { UnitPointsListPrice: not null } or CartEntryStateProduct { UnitPointsPrice: not null }
                ? payType : throw new CartException(CartErrorCode.InvalidPayType), cancellationToken);

        /// <summary>Checks the payments taken against the cart total.</summary>
        public async ValueTask RecalculateAsync(CancellationToken cancellationToken)
            => await LockedAsync(() => { ValidatePayments(); return Task.FromResult(true); }, cancellationToken);

        private void ValidatePayments()
        {
            if (_payments.Values.Any(p => p.Amount <= 0 || p.ReceivedAmount < p.Amount) || _payments.Values.Sum(p => p.Amount) > Totals().Sum(t => t.Total))
                throw new CartException(CartErrorCode.InvalidPayment);
        }

        public ValueTask<CartStateModel> StateAsync(CancellationToken cancellationToken) => LockedAsync(() =>
        {
            var users = Totals();
            return Task.FromResult(new CartStateModel
            {
                Carts = users.Select(u => new UserCartStateModel
                {
                    UserId = u.User.UserId, Total = u.Total, PointsTotal = u.PointsTotal,
                    Entries = u.Lines.Select(line => Model(line)).ToArray(),
                }).ToArray(),
                Total = users.Sum(u => u.Total),
                PointsTotal = users.Sum(u => u.PointsTotal),
                PointsAward = users.Sum(u => u.Lines.Sum(l => l.PointsAward)),
            });
        }, cancellationToken);

        private static CartEntryModel Model(Line line)
        {
            CartEntryModel model = line.Entry switch
            {
                CartEntryStateProduct p => new CartEntryProductModel { ProductId = p.ProductId, UnitPointsPrice = p.UnitPointsPrice ?? p.UnitPointsListPrice },
                CartEntryStateFixedTime f => new CartEntryFixedTimeModel { Minutes = f.Minutes, HostGroupId = f.HostGroupId },
                _ => throw new CartException(CartErrorCode.InvalidEntry),
            };
            (model.Id, model.Quantity, model.UnitListPrice, model.PayType, model.Total, model.PointsTotal) =
                (line.Entry.Id, line.Entry.Quantity, line.Entry.UnitListPrice, line.Entry.PayType, line.Total, line.PointsTotal);
            return model;
        }

        private List<(UserCartState User, List<Line> Lines, decimal Total, int PointsTotal)> Totals()
            => Carts.Values.OrderBy(u => u.UserId).Select(user =>
            {
                var lines = user.Entries.Values.Select(entry => Price(user, entry)).ToList();
                return (user, lines, Discounted(user, lines.Sum(l => l.Total), DiscountApplyType.Order, DiscountRewardType.Price),
                    (int)Discounted(user, lines.Sum(l => l.PointsTotal), DiscountApplyType.Order, DiscountRewardType.Points));
            }).ToList();

        private Line Price(UserCartState user, CartEntryState entry)
        {
            var unit = entry.UnitPrice ?? Discounted(user, entry.UnitListPrice, DiscountApplyType.Product, DiscountRewardType.Price);
            var product = entry as CartEntryStateProduct;
            int? points = product?.UnitPointsPrice ?? (product?.UnitPointsListPrice is int list ? (int)Discounted(user, list, DiscountApplyType.Product, DiscountRewardType.Points) : null);
            return new Line(entry, unit, points,
                entry.PayType == OrderLinePayType.Points ? 0 : unit * entry.Quantity,
                entry.PayType == OrderLinePayType.Cash ? 0 : (int)((points ?? 0) * entry.Quantity),
                entry.PayType == OrderLinePayType.Points ? 0 : (int)((product?.Points ?? 0) * entry.Quantity));
        }

        /// <summary>Applies the user's discounts of one kind in turn; percent first, then amounts, never below 0.</summary>
        private decimal Discounted(UserCartState user, decimal amount, DiscountApplyType apply, DiscountRewardType reward)
        {
            if (DisableDiscounts) return amount;
            foreach (var discount in user.Discounts.Where(d => d.ApplyType == apply && d.RewardType == reward).OrderBy(d => d.CalculationType))
                amount = Math.Max(0, discount.CalculationType == DiscountCalculationType.Percent ? amount * (100 - discount.Value) / 100 : amount - discount.Value);
            return reward == DiscountRewardType.Points ? Math.Floor(amount) : Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Writes one order per user with entries, its lines and, when asked, the invoice, payments and awarded points.</summary>
        public ValueTask<bool> AcceptAsync(CartAcceptModel model, CancellationToken cancellationToken) => LockedAsync(async () =>
        {
            var users = Totals().Where(u => u.Lines.Count > 0).ToList();
            if (users.Count == 0) throw new CartException(CartErrorCode.Empty);
            if (RegisterId is not null && ShiftId is null) throw new ShiftException(ShiftExceptionErrorCode.Required);
            ValidatePayments();
            using var db = provider.GetDbNonProxyContext();
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            var payments = _payments.Values.ToList();
            foreach (var (user, lines, total, pointsTotal) in users)
            {
                var order = new ProductOrder
                {
                    UserId = user.UserId, UserNote = user.Note, Status = model.AutoComplete ? OrderStatus.Completed : OrderStatus.Accepted,
                    Total = total, PointsTotal = pointsTotal, RegisterId = RegisterId, ShiftId = ShiftId, BranchId = BranchId,
                };
                db.Add(order);
                await db.SaveChangesAsync(cancellationToken);
                var orderLines = lines.Select(line =>
                {
                    ProductOL orderLine = line.Entry switch
                    {
                        CartEntryStateFixedTime f => new ProductOLTimeFixed { Quantity = f.Minutes },
                        CartEntryStateProduct { IsTime: true } p => new ProductOLTime { ProductTimeId = p.ProductId, Quantity = p.Quantity },
                        CartEntryStateProduct p => new ProductOLProduct { ProductId = p.ProductId, Quantity = p.Quantity },
                        _ => throw new CartException(CartErrorCode.InvalidEntry),
                    };
                    (orderLine.ProductOrderId, orderLine.Total, orderLine.PointsTotal) = (order.Id, line.Total, line.PointsTotal);
                    return orderLine;
                }).ToList();
                db.AddRange(orderLines);
                await db.SaveChangesAsync(cancellationToken);
                if (!model.Invoice) continue;
                // Payments belong to the first user's invoice.
                var paid = payments.Sum(p => p.Amount);
                var invoice = new Invoice
                {
                    ProductOrderId = order.Id, UserId = user.UserId, Total = total, PointsTotal = pointsTotal, BranchId = BranchId,
                    Outstanding = Math.Max(0, total - paid),
                    Status = total <= paid ? InvoiceStatus.Paid : paid > 0 ? InvoiceStatus.PartialyPaid : InvoiceStatus.Unpaid,
                };
                db.Add(invoice);
                await db.SaveChangesAsync(cancellationToken);
                db.AddRange(payments.Select(p => new InvoicePayment { InvoiceId = invoice.Id, PaymentMethodId = p.PaymentMethodId, Amount = p.Amount }));
                payments.Clear();
                for (var i = 0; i < lines.Count; i++)
                {
                    var (line, orderLine) = (lines[i], orderLines[i]);
                    InvoiceLine invoiceLine = orderLine switch
                    {
                        ProductOLTimeFixed f => new InvoiceLineTimeFixed { OrderLineId = f.Id },
                        ProductOLTime t => new InvoiceLineTime { OrderLineId = t.Id, ProductTimeId = t.ProductTimeId },
                        ProductOLProduct p => new InvoiceLineProduct { OrderLineId = p.Id, ProductId = p.ProductId },
                        _ => throw new CartException(CartErrorCode.InvalidEntry),
                    };
                    (invoiceLine.InvoiceId, invoiceLine.UserId, invoiceLine.Quantity, invoiceLine.Total, invoiceLine.PointsTotal, invoiceLine.PointsAward) =
                        (invoice.Id, user.UserId, orderLine.Quantity, line.Total, line.PointsTotal, line.PointsAward);
                    if (line.PointsAward > 0)
                    {
                        var award = new PointTransaction { UserId = user.UserId, Amount = line.PointsAward };
                        db.Add(award);
                        await db.SaveChangesAsync(cancellationToken);
                        invoiceLine.PointsTransactionId = award.Id;
                    }
                    db.Add(invoiceLine);
                }
                await db.SaveChangesAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            return true;
        }, cancellationToken);
    }
}
