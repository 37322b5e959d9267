using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed record ClientServerTrustValue(string Origin, string CertificateSha256)
{
    /// <summary>
    /// The "version" field marks the layout of this JSON shape, which is always 1 here.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["version"] = 1,
        ["origin"] = Origin,
        ["certificateSha256"] = CertificateSha256
    };
}

public sealed class ClientServerTrustUnavailableException() : Exception("Client server trust is unavailable.");

/// <summary>
/// Client configuration files are rewritten as a whole under one process-wide lock, so
/// read-modify-write cycles of different writers never interleave.
/// </summary>
public static class ClientServerTrust
{
    private static readonly SemaphoreSlim ConfigurationLock = new(1, 1);

    private sealed class Lease : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose is a no-op, so one lease never releases the lock twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) ConfigurationLock.Release();
        }
    }

    public static async Task<IDisposable> LockConfigurationAsync(CancellationToken cancellationToken)
    {
        await ConfigurationLock.WaitAsync(cancellationToken);
        return new Lease();
    }

    /// <summary>
    /// Writes the whole composition to a temporary file beside the target and then moves it over
    /// the target, so a reader sees either the old or the new file.
    /// </summary>
    public static async Task WriteConfigurationAsync(string path, JsonObject composition, CancellationToken cancellationToken)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, composition.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }
}
