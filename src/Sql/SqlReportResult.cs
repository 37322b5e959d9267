/*
 * Serializes a report value to JSON in a memory buffer capped at 64 MiB, then copies it to the
 * response with an exact Content-Length. If the cap is hit, a 413 JSON error is sent instead. The
 * lease passed in is released only after the response is written or an exception escapes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Sql;

public sealed class SqlReportResult(object value, JsonSerializerOptions options, IDisposable lease) : IActionResult
{
    public async Task ExecuteResultAsync(ActionContext context)
    {
        // Disposing lease at the end keeps the report slot held through both serialization and
        // copying, even when an exception escapes.
        using (lease)
        using (var buffer = new LimitedBuffer(SqlReportBudget.MaxResponseBytes))
        {
            try
            {
                await JsonSerializer.SerializeAsync(buffer, value, value.GetType(), options, context.HttpContext.RequestAborted);
            }
            catch (SqlReportBudget.ExceededException exception)
            {
                // Serialization has only written to the buffer, so nothing has reached the
                // response and the status code can still be set.
                await new JsonResult(new
                {
                    error = "report_budget_exceeded",
                    message = exception.Message
                }, options) { StatusCode = StatusCodes.Status413RequestEntityTooLarge }.ExecuteResultAsync(context);
                return;
            }

            // Rewinds past the written JSON so that CopyToAsync sends it from the start.
            buffer.Position = 0;
            context.HttpContext.Response.ContentType = "application/json; charset=utf-8";
            context.HttpContext.Response.ContentLength = buffer.Length;
            await buffer.CopyToAsync(context.HttpContext.Response.Body, context.HttpContext.RequestAborted);
        }
    }
    private sealed class LimitedBuffer(long maximum) : MemoryStream
    {
        private void Check(int count)
        {
            // Writes land at Position, so a write that would end past maximum is rejected before
            // any of it is stored.
            if (count > maximum - Position) throw new SqlReportBudget.ExceededException($"The complete JSON report exceeds {maximum} bytes; narrow the range or request pages");
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count);
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length);
            base.Write(buffer);
        }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Check(buffer.Length);
            return base.WriteAsync(buffer, cancellationToken);
        }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Check(count);
            return base.WriteAsync(buffer, offset, count, cancellationToken);
        }
    }
}
