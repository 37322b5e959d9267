/*
 * Immutable records hold a release's version, hash and archive path, plus optional runtime hash
 * pairs, ids and an int predicate that default to null.
 */
using System;

namespace GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;

public sealed record TaskbarRuntimeHash(string MainSha256, string HelperSha256);

public sealed record TaskbarRelease(string Version, string Sha256, string ArchivePath, TaskbarRuntimeHash[]? TrustedRuntimes = null,
    int[]? LabHostIds = null, Func<int, bool>? LabScopeCurrent = null);
