/*
 * Decides which API event messages the webhook forwards. A message type is routed only when its
 * union key on IAPIEventMessage is one of the EventIds.
 */
using System.Collections.Frozen;
using System.Reflection;
using MessagePack;
using Gizmo.Web.Api.Messaging;

namespace GizmoV3.Plugin.FenmeNo.Webhook;

public static class WebhookEventPolicy
{
    public const string Name = "fenmeno-business.v1";

    public static IReadOnlyList<int> EventIds { get; } = [300, 1800, 1802, 1901];

    private static readonly FrozenSet<int> AllowedIds = EventIds.ToFrozenSet();
    /// <summary>
    /// Built once by reflection from the Union attributes on the interface, mapping each subtype to
    /// its key.
    /// </summary>
    private static readonly FrozenDictionary<Type, int> MessageIds = typeof(IAPIEventMessage)
        .GetCustomAttributes<UnionAttribute>()
        .ToFrozenDictionary(attribute => attribute.SubType, attribute => attribute.Key);

    public static bool TryGetRoutedEventId(Type messageType, out int eventId)
        => MessageIds.TryGetValue(messageType, out eventId) && AllowedIds.Contains(eventId);
}
