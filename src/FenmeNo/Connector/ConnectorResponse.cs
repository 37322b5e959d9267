/*
 * Serializes one connector reply to the gateway as a UTF-8 JSON frame; the two factories build an
 * error or a data reply, and ToUtf8 writes the fixed fields and then exactly one of data or error.
 */
using System.Buffers;
using System.Text.Json;

namespace FenmeNo.Connector;

/// <summary>
/// One reply to a gateway request: {"v":1,"type":"response","id":"&lt;D&gt;","status":N,"data":...},
/// or "error":{"code","message"} in place of "data".
/// </summary>
public sealed record ConnectorResponse(Guid Id, int Status, JsonElement? Data, ConnectorError? Error)
{
    /// <summary>
    /// The message is the code with underscores turned into spaces, so "duplicate_request" reads
    /// "duplicate request".
    /// </summary>
    public static ConnectorResponse Fail(Guid id, int status, string code) =>
        new(id, status, null, new ConnectorError(code, code.Replace('_', ' ')));

    public static ConnectorResponse Success(Guid id, int status, JsonElement data) => new(id, status, data, null);

    public byte[] ToUtf8()
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", 1);
            writer.WriteString("type", "response");
            writer.WriteString("id", Id.ToString("D"));
            writer.WriteNumber("status", Status);
            if (Error is null)
            {
                writer.WritePropertyName("data");
                // A reply without Error always carries the data key, written as null when Data is
                // absent.
                if (Data is { } data) data.WriteTo(writer); else writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject("error");
                writer.WriteString("code", Error.Code);
                writer.WriteString("message", Error.Message);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        // The copy is taken after the writer is disposed, which flushes its pending bytes into the
        // buffer.
        return buffer.WrittenSpan.ToArray();
    }
}
