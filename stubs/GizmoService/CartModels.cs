// Stand-in for the host's cart and user-product web models (Gizmo.Web.Api.Models) that the
// plug-in builds or reads when it drives the point-of-sale cart.
namespace Gizmo.Web.Api.Models
{
    /// <summary>Who opened a cart.</summary>
    public enum OrderSource { Operator = 0, Client = 1, GamerPass = 2 }

    public enum OrderLinePayType { Cash = 0, Points = 1, Mixed = 2 }

    /// <summary>How a product entry is used: sold as is, or credited to the user's time balance.</summary>
    public enum CartEntryType { Product = 0, ProductTimeBalance = 1 }

    public sealed class CartCreateModel
    {
        public bool DisableDiscounts { get; set; }
    }

    public sealed class CartModel
    {
        public Guid Id { get; set; }
    }

    public sealed class CartEntryFixedTimeAddModel
    {
        public int Minutes { get; set; }
        public int HostGroupId { get; set; }
        public DateTime StartDate { get; set; }
    }

    public sealed class CartEntryProductAddModel
    {
        public int ProductId { get; set; }
        public decimal Quantity { get; set; } = 1;
        /// <summary>A <see cref="CartEntryType"/> value.</summary>
        public int EntryType { get; set; }
    }

    public sealed class CartEntryAddResultModel
    {
        public Guid Id { get; set; }
    }

    public sealed class CartAcceptModel
    {
        public bool Invoice { get; set; }
        public bool AutoComplete { get; set; }
        public bool DisableReceiptPrinting { get; set; }
    }

    public sealed class PaymentCreateModel
    {
        public int PaymentMethodId { get; set; }
        public decimal Amount { get; set; }
        public decimal ReceivedAmount { get; set; }
    }

    public abstract class CartEntryModel
    {
        public Guid Id { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitListPrice { get; set; }
        public OrderLinePayType PayType { get; set; }
        public decimal Total { get; set; }
        public int PointsTotal { get; set; }
    }

    public sealed class CartEntryProductModel : CartEntryModel
    {
        public int ProductId { get; set; }
        public int? UnitPointsPrice { get; set; }
    }

    public sealed class CartEntryFixedTimeModel : CartEntryModel
    {
        public int Minutes { get; set; }
        public int HostGroupId { get; set; }
    }

    public sealed class UserCartStateModel
    {
        public int UserId { get; set; }
        public decimal Total { get; set; }
        public int PointsTotal { get; set; }
        public IEnumerable<CartEntryModel> Entries { get; set; } = [];
    }

    public sealed class CartStateModel
    {
        public IEnumerable<UserCartStateModel> Carts { get; set; } = [];
        public decimal Total { get; set; }
        public int PointsTotal { get; set; }
        public int PointsAward { get; set; }
        public decimal FeeTotal { get; set; }
    }

    public sealed class UserProductModel
    {
        public int Id { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsRestrictedForGuest { get; set; }
        public bool IsRestrictedForUserGroup { get; set; }
        public IEnumerable<int> HiddenHostGroups { get; set; } = [];
        public int? PointsPrice { get; set; }
    }
}
