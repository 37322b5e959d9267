/*
 * Immutable shapes for per-application game media: a stored item with explicit JSON names, a
 * revisioned manifest of items, upload-start and placement requests, and an exception carrying an
 * error code plus a numeric status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>
/// Omitting Fit, PositionX or PositionY yields "cover" at 50, 50.
/// </summary>
public sealed record GameMediaItem([property: JsonPropertyName("applicationId")] int ApplicationId, [property: JsonPropertyName("assetId")] string AssetId, [property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("contentType")] string ContentType, [property: JsonPropertyName("bytes")] long Bytes, [property: JsonPropertyName("sha256")] string Sha256, [property: JsonPropertyName("fit")] string Fit = "cover", [property: JsonPropertyName("positionX")] int PositionX = 50, [property: JsonPropertyName("positionY")] int PositionY = 50);
public sealed record GameMediaManifest(string Revision, IReadOnlyList<GameMediaItem> Items);
public sealed record GameMediaBegin(int ApplicationId, string FileName, string ContentType, long Bytes, string Sha256, string Revision);
public sealed record GameMediaPlacement(int ApplicationId, string Revision, string Fit, int PositionX, int PositionY, bool Remove = false);
/// <summary>
/// Code returns Message, which holds the code string passed in, and Status falls back to 400 when
/// no status is given.
/// </summary>
public sealed class GameMediaException(string code, int status = 400) : Exception(code) { public string Code => Message; public int Status { get; } = status; }
