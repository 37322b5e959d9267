// Stand-in for the host's data entities (Gizmo.DAL.Entities): only the members that the plug-in
// and the example host use.
using GizmoDALModelTypes.SessionTypes;

namespace GizmoDALModelTypes.SessionTypes
{
    [Flags]
    public enum UserSessionState { None = 0, Active = 1, Ended = 2, Pending = 5, Paused = 9, Move = 17, Grace = 33 }
}

namespace Gizmo.DAL.Entities
{
    [Flags]
    public enum HostState { InOrder = 0, OutOfOrder = 1, IsLocked = 2 }

    public enum ReservationStatus { Waiting = 0, Canceled = 1, Active = 2, Expired = 3, Completed = 4, Released = 5 }

    public enum ReservationHostStatus { Waiting = 0, Canceled = 1, Active = 2, Completed = 3 }

    [Flags]
    public enum BillingOption { None = 0, FixedTimeDisabled = 2 }

    [Flags]
    public enum OrderOptionType
    {
        None = 0, NotOrderedByUser = 1, NotOrderedByGuest = 2, RestrictSale = 4, IsMarkedProduct = 16,
        NotOrderedBySystem = 128, Rentable = 256, Subscription = 512, HostOnly = 1024,
    }

    [Flags]
    public enum ProductPeriodOptions { None = 0, Enabled = 1 }

    [Flags]
    public enum ApplicationModes { DefaultMode = 0, Client = 16384, Hybrid = 32768 }

    public enum OrderStatus { OnHold = 0, Accepted = 1, Completed = 2, Canceled = 3 }

    public enum InvoiceStatus { Unpaid = 0, Paid = 1, PartialyPaid = 2 }

    public class Branch
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public bool IsDeleted { get; set; }
        public bool IsDisabled { get; set; }
        public DateTime? ModifiedTime { get; set; }
    }

    public class HostGroup
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int? BranchId { get; set; }
        public int? BillProfileId { get; set; }
    }

    public class Host
    {
        public int Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; } = "";
        public int? HostGroupId { get; set; }
        public virtual HostGroup? HostGroup { get; set; }
        public HostState State { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class HostComputer : Host
    {
        public string? Hostname { get; set; }
    }

    public class UserGroup
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public BillingOption BillingOptions { get; set; }
        public DateTime? ModifiedTime { get; set; }
        public int? DiscountGroupId { get; set; }
        public virtual DiscountGroup? DiscountGroup { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public string Username { get; set; } = "";
        public string? Password { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsDisabled { get; set; }
        public int? BranchId { get; set; }
        public int? UserGroupId { get; set; }
        public virtual UserGroup? UserGroup { get; set; }
        public BillingOption? BillingOptions { get; set; }
        public DateTime RegistrationDate { get; set; }
        public DateTime? ModifiedTime { get; set; }
    }

    public class UserMember : User { }

    public class UserGuest : UserMember { }

    public class UserSession
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int HostId { get; set; }
        public virtual Host? Host { get; set; }
        public int BranchId { get; set; }
        public int Slot { get; set; }
        public UserSessionState State { get; set; }
    }

    public class Reservation
    {
        public int Id { get; set; }
        public int BranchId { get; set; }
        public DateTime Date { get; set; }
        public int Duration { get; set; }
        public ReservationStatus Status { get; set; }
    }

    public class ReservationHost
    {
        public int Id { get; set; }
        public int ReservationId { get; set; }
        public virtual Reservation Reservation { get; set; } = null!;
        public int HostId { get; set; }
        public virtual Host Host { get; set; } = null!;
        public int? MovedToReservationHostId { get; set; }
        public ReservationHostStatus Status { get; set; }
    }

    public class App
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        /// <summary>Stand-in: the one host group that offers the application; null for every group.</summary>
        public int? HostGroupId { get; set; }
        public virtual ICollection<AppExe> AppExes { get; set; } = new List<AppExe>();
    }

    public class AppExe
    {
        public int Id { get; set; }
        public int AppId { get; set; }
        public bool Accessible { get; set; }
        public ApplicationModes Modes { get; set; }
    }
}
