// Stand-in for the host's sale entities (Gizmo.DAL.Entities): products, discounts, orders,
// invoices and points, with the members that the plug-in and the stand-in cart use.
namespace Gizmo.DAL.Entities
{
    public class Register
    {
        public int Id { get; set; }
        public int BranchId { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class Shift
    {
        public int Id { get; set; }
        public int RegisterId { get; set; }
        public int OperatorId { get; set; }
        public bool IsActive { get; set; }
    }

    public class DiscountGroup
    {
        public int Id { get; set; }
        public DateTime? ModifiedTime { get; set; }
        public virtual ICollection<DiscountGroupDiscount> Discounts { get; set; } = new List<DiscountGroupDiscount>();
    }

    public class DiscountGroupDiscount
    {
        public int Id { get; set; }
        public int DiscountGroupId { get; set; }
        public int DiscountId { get; set; }
        public virtual Discount Discount { get; set; } = null!;
    }

    public enum DiscountApplyType { Product = 0, Order = 1 }

    public enum DiscountCalculationType { Percent = 0, Amount = 1 }

    public enum DiscountRewardType { Price = 0, Points = 1 }

    public class Discount
    {
        public int Id { get; set; }
        public DateTime? ModifiedTime { get; set; }
        public decimal Value { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsDisabled { get; set; }
        public DiscountApplyType ApplyType { get; set; }
        public DiscountCalculationType CalculationType { get; set; }
        public DiscountRewardType RewardType { get; set; }
        public virtual ICollection<DiscountBranch> Branches { get; set; } = new List<DiscountBranch>();
    }

    public class DiscountBranch
    {
        public int Id { get; set; }
        public int DiscountId { get; set; }
        public int BranchId { get; set; }
        public bool IsEnabled { get; set; }
    }

    public class ProductBase
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; } = "";
        public bool IsDeleted { get; set; }
        public OrderOptionType OrderOptions { get; set; }
        public int? Points { get; set; }
        public decimal Price { get; set; }
        public int? PointsPrice { get; set; }
        public Gizmo.Web.Api.Models.PurchaseOptionType PurchaseOptions { get; set; }
        public DateTime? ModifiedTime { get; set; }
        public virtual ProductPeriod? Period { get; set; }
        public virtual ICollection<ProductBranch> Branches { get; set; } = new List<ProductBranch>();
        public virtual ICollection<ProductUserGroup> DisallowedUserGroups { get; set; } = new List<ProductUserGroup>();
        public virtual ICollection<ProductHostGroup> HiddenHostGroups { get; set; } = new List<ProductHostGroup>();
    }

    public class Product : ProductBase { }

    public class ProductTime : ProductBase
    {
        public int Minutes { get; set; }
    }

    public class ProductBundle : ProductBase { }

    public class ProductPeriod
    {
        public int Id { get; set; }
        public virtual ProductBase Product { get; set; } = null!;
        public ProductPeriodOptions Options { get; set; }
    }

    public class ProductBranch
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int BranchId { get; set; }
        public bool IsEnabled { get; set; }
    }

    public class ProductUserGroup
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int UserGroupId { get; set; }
        public bool IsDisallowed { get; set; }
    }

    public class ProductHostGroup
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int HostGroupId { get; set; }
        public bool IsHidden { get; set; }
    }

    public class ProductOrder
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string? UserNote { get; set; }
        public OrderStatus Status { get; set; }
        public decimal Total { get; set; }
        public int PointsTotal { get; set; }
        public bool IsVoided { get; set; }
        public bool IsDeleted { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        public int BranchId { get; set; }
    }

    public class ProductOL
    {
        public int Id { get; set; }
        public int ProductOrderId { get; set; }
        public decimal Quantity { get; set; }
        public decimal Total { get; set; }
        public int PointsTotal { get; set; }
    }

    public class ProductOLTimeFixed : ProductOL { }

    public class ProductOLTime : ProductOL
    {
        public int ProductTimeId { get; set; }
    }

    public class ProductOLProduct : ProductOL
    {
        public int ProductId { get; set; }
    }

    public class Invoice
    {
        public int Id { get; set; }
        public int ProductOrderId { get; set; }
        public int UserId { get; set; }
        public decimal Total { get; set; }
        public int PointsTotal { get; set; }
        public decimal Outstanding { get; set; }
        public bool IsVoided { get; set; }
        public InvoiceStatus Status { get; set; }
        public int BranchId { get; set; }
    }

    public class InvoiceLine
    {
        public int Id { get; set; }
        public int InvoiceId { get; set; }
        public int UserId { get; set; }
        public decimal Quantity { get; set; }
        public decimal Total { get; set; }
        public int PointsTotal { get; set; }
        public int PointsAward { get; set; }
        public int? PointsTransactionId { get; set; }
        public bool IsVoided { get; set; }
        public bool IsDeleted { get; set; }
    }

    public abstract class InvoiceLineExtended : InvoiceLine { }

    public class InvoiceLineTimeFixed : InvoiceLine
    {
        public int OrderLineId { get; set; }
        public virtual ProductOLTimeFixed OrderLine { get; set; } = null!;
    }

    public class InvoiceLineTime : InvoiceLineExtended
    {
        public int OrderLineId { get; set; }
        public virtual ProductOLTime OrderLine { get; set; } = null!;
        public int ProductTimeId { get; set; }
    }

    public class InvoiceLineProduct : InvoiceLineExtended
    {
        public int OrderLineId { get; set; }
        public virtual ProductOLProduct OrderLine { get; set; } = null!;
        public int ProductId { get; set; }
    }

    public class InvoicePayment
    {
        public int Id { get; set; }
        public int InvoiceId { get; set; }
        public int PaymentMethodId { get; set; }
        public decimal Amount { get; set; }
    }

    public class PointTransaction
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int Amount { get; set; }
        public bool IsVoided { get; set; }
    }
}
