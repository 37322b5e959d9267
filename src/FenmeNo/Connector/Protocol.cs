/*
 * Defines the wire records for connector requests and errors. TryParse turns a UTF-8 JSON envelope
 * into a ConnectorRequest and returns false, rather than throwing, on any size, shape or value
 * mismatch.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace FenmeNo.Connector;

public sealed record ConnectorRequest(
    Guid Id,
    string Op,
    int BranchId,
    DateTimeOffset DeadlineUtc,
    JsonElement Payload)
{
    public static bool TryParse(ReadOnlyMemory<byte> data, out ConnectorRequest? request)
    {
        request = null;
        if (data.Length > ConnectorLimits.MaxRequestBytes) return false;
        try
        {
            using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            // Wrong JSON kinds make GetInt32 or GetString throw, and the catch turns that into
            // false.
            if (!JsonRules.UniqueProperties(root) ||
                !JsonRules.Keys(root, "v", "type", "id", "op", "branchId", "deadlineUtc", "payload") ||
                root.GetProperty("v").GetInt32() != 1 || root.GetProperty("type").GetString() != "request")
                return false;
            // The id must be in hyphenated "D" format and must not be all zeros.
            if (!Guid.TryParseExact(root.GetProperty("id").GetString(), "D", out Guid id) || id == Guid.Empty)
                return false;
            string? op = root.GetProperty("op").GetString();
            if (string.IsNullOrEmpty(op) || op.Length > 64) return false;
            string? deadline = root.GetProperty("deadlineUtc").GetString();
            // Only deadlines written with a trailing Z are accepted, and they are normalized to
            // UTC.
            if (deadline is null || !deadline.EndsWith('Z') ||
                !DateTimeOffset.TryParse(deadline, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsedDeadline))
                return false;
            JsonElement payload = root.GetProperty("payload");
            if (payload.ValueKind != JsonValueKind.Object) return false;
            request = new ConnectorRequest(
                id,
                op,
                root.GetProperty("branchId").GetInt32(),
                parsedDeadline.ToUniversalTime(),
                payload.Clone());
            return true;
        }
        catch
        {
            return false;
        }
    }
}

public sealed record ConnectorError(string Code, string Message);
