// Stand-in for the host's real-time event messages (Gizmo.Web.Api.Messaging). The union keys
// on IAPIEventMessage are the event ids that the plug-in routes.
using GizmoDALModelTypes.SessionTypes;
using Gizmo.Web.Api.Models;
using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    [Union(100, typeof(EntityChangeEventMessage))]
    [Union(300, typeof(UserBalanceChangeEventMessage))]
    [Union(1800, typeof(UserSessionCreatedEventMessage))]
    [Union(1801, typeof(UserSessionMovedEventMessage))]
    [Union(1802, typeof(UserSessionStateChangedEventMessage))]
    [Union(1900, typeof(InvoicedCreatedEventMessage))]
    [Union(1901, typeof(InvoicePaymentEventMessage))]
    [Union(2000, typeof(HostComputerConnectionChangedEventMessage))]
    public interface IAPIEventMessage { }

    public sealed class EntityChangeEventMessage : IAPIEventMessage
    {
        public int EntityId { get; set; }
        public EntityEventType EventType { get; set; }
        public string? EntityType { get; set; }
    }

    public sealed class UserBalanceChangeEventMessage : IAPIEventMessage
    {
        public int UserId { get; set; }
        public decimal Balance { get; set; }
        public decimal Deposits { get; set; }
        public int? Time { get; set; }
        public int Points { get; set; }
    }

    public abstract class UserSessionEventMessageBase : IAPIEventMessage
    {
        public int UserId { get; set; }
        public int SessionId { get; set; }
        public int HostId { get; set; }
        public int Slot { get; set; }
    }

    public sealed class UserSessionCreatedEventMessage : UserSessionEventMessageBase { }

    public sealed class UserSessionMovedEventMessage : UserSessionEventMessageBase { }

    public sealed class UserSessionStateChangedEventMessage : UserSessionEventMessageBase
    {
        public UserSessionState State { get; set; }
    }

    public sealed class InvoicedCreatedEventMessage : IAPIEventMessage
    {
        public int InvoiceId { get; set; }
    }

    public sealed class InvoicePaymentEventMessage : IAPIEventMessage
    {
        public int InvoiceId { get; set; }
        public int OrderId { get; set; }
        public int? PaymentMethodId { get; set; }
        public decimal Amount { get; set; }
        public decimal Outstanding { get; set; }
    }

    public abstract class HostComputerEventMessageBase : IAPIEventMessage
    {
        public int HostId { get; set; }
    }

    public sealed class HostComputerConnectionChangedEventMessage : HostComputerEventMessageBase
    {
        public bool IsConnected { get; set; }
    }
}
