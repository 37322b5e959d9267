/*
 * Holds theme settings as settable properties: an accent string with a default, free-form JSON
 * objects, optional strings and optional flags.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

public sealed class ThemeRequest
{
    /// <summary>
    /// Unlike the other properties, Accent starts with this value rather than null.
    /// </summary>
    public string Accent { get; set; } = "#00d4ff";

    public JsonObject? Palette { get; set; }

    public JsonObject? Layout { get; set; }

    public string? HostNumberPosition { get; set; }

    public string? BackgroundImageUrl { get; set; }

    /// <summary>
    /// A nullable flag lets an unset value stay null, distinct from an explicit false.
    /// </summary>
    public bool? HomeShortcutEnabled { get; set; }

    public bool? HomeBannerEnabled { get; set; }
}
