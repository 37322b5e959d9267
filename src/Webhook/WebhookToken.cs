/*
 * Parses a webhook token into a key id and a secret, then signs messages with HMAC-SHA256 keyed by
 * the secret's UTF-8 bytes and returns lowercase hex. Instances come only from TryParse, so each
 * one has passed its checks. The three signing methods differ only in the message they build and
 * the inputs they validate.
 */
using System.Security.Cryptography;
using System.Text;

namespace GizmoV3.Plugin.FenmeNo.Webhook;

// `ggwh_{key id}_{secret}`.
public sealed class WebhookToken
{
    public const string Prefix = "ggwh_";

    readonly byte[] _key;

    /// <summary>
    /// Private, so TryParse is the only way to build an instance.
    /// </summary>
    WebhookToken(string keyId, string secret)
    {
        KeyId = keyId;
        _key = Encoding.UTF8.GetBytes(secret);
    }

    public string KeyId { get; }

    public static bool TryParse(string? value, out WebhookToken? token, out string? error)
    {
        token = null;
        // Null and whitespace-only input both become empty here.
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0) { error = "token is empty"; return false; }
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            error = "token must start with " + Prefix + " — copy it from the FenmeNo admin panel";
            return false;
        }
        var body = text[Prefix.Length..];
        // The split is at the first underscore, so the secret may contain underscores and the key
        // id cannot. sep <= 0 rejects an empty key id, and a separator in the last position
        // rejects an empty secret.
        var sep = body.IndexOf('_');
        if (sep <= 0 || sep == body.Length - 1) { error = "token is incomplete — copy it again, whole"; return false; }
        var keyId = body[..sep];
        var secret = body[(sep + 1)..];
        // The key id must be ASCII letters or digits, and the secret must be at least 20
        // characters.
        if (!keyId.All(char.IsAsciiLetterOrDigit) || secret.Length < 20)
        {
            error = "token is malformed — copy it again, whole";
            return false;
        }
        token = new WebhookToken(keyId, secret);
        error = null;
        return true;
    }

    // Address-verification proof. This signs FenmeNo's 64-hex nonce string, not raw bytes.
    public string SignAddressProof(string nonce)
    {
        // Requires exactly 64 lowercase hex characters, so an uppercase hex nonce is rejected.
        if (nonce.Length is not 64 || !nonce.All(static c => char.IsAsciiHexDigitLower(c)))
            throw new ArgumentException("Invalid nonce", nameof(nonce));
        var input = Encoding.UTF8.GetBytes("fenmeno.network-address-proof.v1." + nonce);
        // ToHexString returns uppercase, which is lowered here to 64 lowercase hex characters.
        return Convert.ToHexString(HMACSHA256.HashData(_key, input)).ToLowerInvariant();
    }

    public string Sign(string timestamp, string body)
    {
        // Unlike the other two signers, this one does not validate its inputs; the message is the
        // timestamp, a dot, then the body.
        var input = Encoding.UTF8.GetBytes(timestamp + "." + body);
        return Convert.ToHexString(HMACSHA256.HashData(_key, input)).ToLowerInvariant();
    }

    // Canonical Club-map read proof.
    public string SignMapRead(string timestamp, string nonce, string body)
    {
        // NumberStyles.None accepts digits only, so a sign or whitespace fails. The value must be
        // at least 1, and the nonce must be 32 lowercase hex characters.
        if (!long.TryParse(timestamp, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var ms)
            || ms < 1 || nonce.Length != 32 || !nonce.All(char.IsAsciiHexDigitLower))
            throw new ArgumentException("Invalid map read signature parameters");
        // The fixed label, timestamp, nonce and body are joined by newlines, in that order.
        var input = Encoding.UTF8.GetBytes("fenmeno.club-map.read.v1\n" + timestamp + "\n" + nonce + "\n" + body);
        return Convert.ToHexString(HMACSHA256.HashData(_key, input)).ToLowerInvariant();
    }
}
