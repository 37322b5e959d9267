/*
 * Bundles an endpoint URL, its webhook token and a cancellation token into one immutable record.
 */
using System;
using System.Threading;

namespace GizmoV3.Plugin.FenmeNo.Webhook;

internal sealed record ClubMapReadEndpoint(Uri Url, WebhookToken Token, CancellationToken Lifetime);
