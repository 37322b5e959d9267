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
