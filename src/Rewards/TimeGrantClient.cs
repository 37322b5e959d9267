/*
 * Holds a time-grant request with its payload hash, marker, scope, phase, creation time and
 * optional receipt, plus an exception carrying a code, HTTP status and no-effect flag.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

public sealed record TimeGrantJournal(
    TimeGrantRequest Request,
    string PayloadHash,
    string Marker,
    TimeGrantScope Scope,
    string Phase,
    DateTimeOffset CreatedAt,
    TimeGrantReceipt? Receipt = null);

/// <summary>
/// The code doubles as the exception message; the status defaults to 409 Conflict and KnownNoEffect
/// to false unless the caller sets them.
/// </summary>
public sealed class TimeGrantException(string code, int statusCode = StatusCodes.Status409Conflict, bool knownNoEffect = false) : Exception(code)
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
    public bool KnownNoEffect { get; } = knownNoEffect;
}
