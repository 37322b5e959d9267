/*
 * Forwards allowed connector requests to a native HTTP service and turns its replies into
 * ConnectorResponse values. HandleAsync checks the branch and payload shape, then maps each
 * allowed op to a fixed path; for SQL queries it sends the configured report parameters, not the
 * client's. The call runs under a budget capped by both the request deadline and
 * ConnectorLimits.MaxRequestSeconds, and the reply body is read under a size cap before parsing.
 * Identity and catalog replies are reshaped by TryProjectIdentity and TryProjectCatalog; other
 * replies are returned as parsed. Failures come back as ConnectorResponse.Fail with a status and a
 * short code.
 */
using System.Text;
using System.Text.Json;

namespace FenmeNo.Connector;

public sealed class NativeDispatcher : IDisposable
{
    private readonly ConnectorOptions options;
    private readonly HttpClient http;

    public NativeDispatcher(ConnectorOptions options)
    {
        // Disabled or invalid options are rejected at construction, so HandleAsync never runs
        // against an unusable configuration.
        if (!options.Enabled || !options.IsValid()) throw new ArgumentException("Invalid connector configuration.");
        this.options = options.Snapshot();
        // Redirects are not followed, so a 3xx reaches HandleAsync and is rejected there. The
        // client timeout is infinite because each request carries its own cancellation budget;
        // only the connect phase has its own 10 second limit.
        http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(10) })
        {
            BaseAddress = new Uri(options.GizmoBaseUrl),
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Basic credentials are built once as base64 of UTF-8 "username:password" and sent on
        // every request.
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(options.OperatorUsername + ":" + options.OperatorPassword)));
    }

    public async Task<ConnectorResponse> HandleAsync(ConnectorRequest request, CancellationToken cancellationToken)
    {
        // The branch must be one of the configured BranchIds; otherwise the request is refused
        // with 403 before any payload checks.
        if (!options.BranchIds.Contains(request.BranchId)) return ConnectorResponse.Fail(request.Id, 403, "branch_forbidden");
        if (!JsonRules.UniqueProperties(request.Payload)) return ConnectorResponse.Fail(request.Id, 400, "invalid_payload");

        string path;
        HttpContent? content = null;
        long identityId = 0;
        switch (request.Op)
        {
            // Both ops are calls with no body and accept only a payload that passes JsonRules.Keys
            // with no allowed key names.
            case "manifest":
            case "sql.catalog":
                if (!JsonRules.Keys(request.Payload)) return ConnectorResponse.Fail(request.Id, 400, "invalid_payload");
                path = request.Op == "manifest" ? "/api/fenmeno/manifest" : "/api/fenmeno/sql/catalog";
                break;

            case "sql.query":
                if (!JsonRules.Keys(request.Payload, "name", "params") ||
                    !request.Payload.TryGetProperty("name", out JsonElement name) ||
                    name.ValueKind != JsonValueKind.String)
                    return ConnectorResponse.Fail(request.Id, 400, "invalid_payload");
                // Reports are matched by branch and exact name. SingleOrDefault throws if two
                // configured reports share the same branch and name.
                var report = options.Reports.SingleOrDefault(r => r.BranchId == request.BranchId && r.Name == name.GetString());
                if (report is null) return ConnectorResponse.Fail(request.Id, 403, "report_forbidden");
                if (request.Payload.TryGetProperty("params", out JsonElement supplied) &&
                    !JsonRules.Equal(supplied, report.Parameters))
                    return ConnectorResponse.Fail(request.Id, 403, "parameters_forbidden");
                path = "/api/fenmeno/sql/query/" + report.Name;
                content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, JsonElement> { ["params"] = report.Parameters }), Encoding.UTF8, "application/json");
                break;

            case "identity":
                // userId must be a positive whole number that fits in an Int64. For example, 4.5
                // fails TryGetInt64, 0 fails the range test, and 42 gives the path
                // /api/v3/users/42.
                if (!JsonRules.Keys(request.Payload, "userId") ||
                    !request.Payload.TryGetProperty("userId", out JsonElement user) ||
                    user.ValueKind != JsonValueKind.Number ||
                    !user.TryGetInt64(out identityId) ||
                    identityId <= 0)
                    return ConnectorResponse.Fail(request.Id, 400, "invalid_payload");
                path = "/api/v3/users/" + identityId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                break;

            default:
                return ConnectorResponse.Fail(request.Id, 403, "operation_forbidden");
        }

        // Disposes the POST body and the linked budget source on every exit from this block,
        // including early returns.
        using (content)
        using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
        // The deadline is checked after validation, so a request whose deadline has already passed
        // still gets its validation errors first.
        var remaining = request.DeadlineUtc - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return ConnectorResponse.Fail(request.Id, 504, "deadline_exceeded");
        // Cancels at whichever comes first, the request deadline or MaxRequestSeconds. For
        // example, a deadline 3 seconds away with a larger cap gives a 3 second budget. Because
        // the source is linked, caller cancellation also ends the call.
        budget.CancelAfter(remaining < TimeSpan.FromSeconds(ConnectorLimits.MaxRequestSeconds) ? remaining : TimeSpan.FromSeconds(ConnectorLimits.MaxRequestSeconds));
        try
        {
        // Only sql.query builds content, so it is the only POST; every other op is a GET.
        using var message = new HttpRequestMessage(content is null ? HttpMethod.Get : HttpMethod.Post, path) { Content = content };
        using HttpResponseMessage result = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, budget.Token).ConfigureAwait(false);
        // Headers-only completion lets the body be streamed and cut off at the size cap instead of
        // being buffered whole.
        int status = (int)result.StatusCode;
        if (status is >= 300 and < 400) return ConnectorResponse.Fail(request.Id, 502, "redirect_forbidden");
        if (!result.IsSuccessStatusCode) return ConnectorResponse.Fail(request.Id, status, "native_error");
        if (result.Content.Headers.ContentLength > ConnectorLimits.MaxReplyBytes - 1024) return ConnectorResponse.Fail(request.Id, 502, "reply_too_large");
        await using Stream stream = await result.Content.ReadAsStreamAsync(budget.Token).ConfigureAwait(false);
        using var body = new MemoryStream();
        byte[] buffer = new byte[8192];
        // Reads in 8 KiB chunks and stops as soon as the next chunk would push the total past the
        // cap. This also covers replies that give no Content-Length.
        for (int read; (read = await stream.ReadAsync(buffer, budget.Token).ConfigureAwait(false)) > 0;)
        {
            if (body.Length + read > ConnectorLimits.MaxReplyBytes - 1024)
                return ConnectorResponse.Fail(request.Id, 502, "reply_too_large");
            body.Write(buffer, 0, read);
        }
        // Malformed JSON, or nesting deeper than 32, throws here and ends in the general catch as
        // native_unavailable.
        using var parsed = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions { MaxDepth = 32 });
        JsonElement data;
        if (request.Op == "identity")
        {
            // An identity reply can report an error inside a 2xx body. If so, its own 4xx/5xx
            // status, or 502 by default, is passed on.
            if (TryNativeError(parsed.RootElement, out int errorStatus))
                return ConnectorResponse.Fail(request.Id, errorStatus, "native_error");
            if (!TryProjectIdentity(parsed.RootElement, identityId, out data))
                return ConnectorResponse.Fail(request.Id, 502, "invalid_identity");
        }
        else if (request.Op == "sql.catalog")
        {
            if (!TryProjectCatalog(parsed.RootElement, request.BranchId, out data))
                return ConnectorResponse.Fail(request.Id, 502, "invalid_catalog");
        }
        else data = parsed.RootElement.Clone();
        var reply = ConnectorResponse.Success(request.Id, status, data);
        // Checks the serialized envelope, not just the data, against the full MaxReplyBytes.
        return reply.ToUtf8().Length <= ConnectorLimits.MaxReplyBytes ? reply : ConnectorResponse.Fail(request.Id, 502, "reply_too_large");
        }
        catch (OperationCanceledException) { return ConnectorResponse.Fail(request.Id, cancellationToken.IsCancellationRequested ? 499 : 504, cancellationToken.IsCancellationRequested ? "cancelled" : "deadline_exceeded"); }
        catch { return ConnectorResponse.Fail(request.Id, 502, "native_unavailable"); }
        }
    }

    /// <summary>
    /// Accepts three layouts: a bare user object, a wrapper with
    /// result/isError/httpStatusCode/version, and a Model/Type envelope, possibly inside the
    /// wrapper. It emits one fixed shape. For example, {"Type":1,"Model":{"id":5,...}} sets guest
    /// to true and then validates the fields of Model.
    /// </summary>
    public static bool TryProjectIdentity(JsonElement source, long requestedId, out JsonElement projection)
    {
        projection = default;
        if (source.ValueKind != JsonValueKind.Object || !JsonRules.UniqueProperties(source) ||
            TryNativeError(source, out _))
            return false;
        // Keys are matched case-insensitively. Two keys that differ only in case make ToDictionary
        // throw.
        var values = source.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
        if (values.Keys.Any(k => k.Equals("result", StringComparison.OrdinalIgnoreCase) ||
                                 k.Equals("version", StringComparison.OrdinalIgnoreCase) ||
                                 k.Equals("httpStatusCode", StringComparison.OrdinalIgnoreCase) ||
                                 k.Equals("isError", StringComparison.OrdinalIgnoreCase)))
        {
            // A wrapper is accepted only if result is an object, isError is false and
            // httpStatusCode is 200–299, and only if no user fields sit beside it at the top
            // level.
            if (!values.TryGetValue("result", out JsonElement wrappedResult) ||
                wrappedResult.ValueKind != JsonValueKind.Object ||
                !values.TryGetValue("isError", out JsonElement wrappedError) ||
                wrappedError.ValueKind != JsonValueKind.False ||
                !values.TryGetValue("httpStatusCode", out JsonElement wrappedStatus) ||
                wrappedStatus.ValueKind != JsonValueKind.Number ||
                !wrappedStatus.TryGetInt32(out int status) || status is < 200 or > 299 ||
                values.ContainsKey("id") || values.ContainsKey("Model") || values.ContainsKey("Type"))
                return false;
            values = wrappedResult.EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
            if (TryNativeError(wrappedResult, out _)) return false;
        }
        bool? guest = null;
        if (values.TryGetValue("Model", out JsonElement model))
        {
            // Type 1 means guest and Type 0 means not guest; any other value rejects the whole
            // reply.
            if (!values.TryGetValue("Type", out JsonElement type) ||
                type.ValueKind != JsonValueKind.Number || !type.TryGetInt32(out int kind) ||
                kind is not (0 or 1)) return false;
            guest = kind == 1;
            if (model.ValueKind != JsonValueKind.Object) return false;
            values = model.EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
        }
        if (values.TryGetValue("isGuest", out JsonElement guestValue))
        {
            if (guestValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
            if (guest.HasValue && guest.Value != guestValue.GetBoolean()) return false;
            guest = guestValue.GetBoolean();
        }
        if (!guest.HasValue) return false;
        // id must equal the requested id. username must be 1 to 256 characters, guid must parse
        // and not be empty, and isDeleted must be a boolean. Non-guests also need a boolean
        // isDisabled and a parseable registrationDate.
        if (!values.TryGetValue("id", out JsonElement idElement) ||
            idElement.ValueKind != JsonValueKind.Number || !idElement.TryGetInt64(out long id) || id != requestedId ||
            !values.TryGetValue("username", out JsonElement username) ||
            username.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(username.GetString()) || username.GetString()!.Length > 256 ||
            !values.TryGetValue("guid", out JsonElement guid) ||
            guid.ValueKind != JsonValueKind.String || !Guid.TryParse(guid.GetString(), out Guid parsedGuid) || parsedGuid == Guid.Empty ||
            !values.TryGetValue("isDeleted", out JsonElement deleted) ||
            deleted.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !guest.Value && (!values.TryGetValue("isDisabled", out JsonElement disabled) ||
                            disabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                            !values.TryGetValue("registrationDate", out JsonElement registration) ||
                            registration.ValueKind != JsonValueKind.String ||
                            !DateTimeOffset.TryParse(registration.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out _)))
            return false;
        var canonical = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Copies only these seven fields, using fixed casing whatever casing the source used. Any
        // other source fields are dropped.
        foreach (string field in new[] { "id", "username", "guid", "registrationDate", "isDeleted", "isDisabled", "isGuest" })
        {
            if (!values.TryGetValue(field, out JsonElement value)) continue;
            bool boolean = field is "isDeleted" or "isDisabled" or "isGuest";
            bool textual = field is "username" or "guid" or "registrationDate";
            if (boolean && value.ValueKind is not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null) ||
                textual && value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                return false;
            canonical[field] = value;
        }
        // isGuest always reflects the derived value. A guest without isDisabled or
        // registrationDate gets JSON null for them, so all seven keys are present.
        canonical["isGuest"] = System.Text.Json.JsonSerializer.SerializeToElement(guest.Value);
        if (!canonical.ContainsKey("isDisabled")) canonical["isDisabled"] = System.Text.Json.JsonSerializer.SerializeToElement<object?>(null);
        if (!canonical.ContainsKey("registrationDate")) canonical["registrationDate"] = System.Text.Json.JsonSerializer.SerializeToElement<object?>(null);
        projection = System.Text.Json.JsonSerializer.SerializeToElement(canonical);
        return true;
    }

    /// <summary>
    /// Scans top-level properties case-insensitively. IsError true, or an HttpStatusCode of
    /// 400–599, marks failure. The status is 502 unless an in-range code was seen, in which case
    /// the last one seen wins. For example, {"isError":true} gives 502 and {"httpStatusCode":404}
    /// gives 404.
    /// </summary>
    private static bool TryNativeError(JsonElement source, out int status)
    {
        status = 502;
        if (source.ValueKind != JsonValueKind.Object) return false;
        bool failed = false;
        foreach (JsonProperty property in source.EnumerateObject())
        {
            if (property.Name.Equals("IsError", StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.True) failed = true;
            if (property.Name.Equals("HttpStatusCode", StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.Number &&
                property.Value.TryGetInt32(out int candidate) && candidate is >= 400 and <= 599)
            {
                status = candidate;
                failed = true;
            }
        }
        return failed;
    }

    /// <summary>
    /// Keeps only query objects whose name is a configured report for this branch, so the caller
    /// sees just what it could run through sql.query. pluginVersion (renamed "plugin") and limits
    /// are copied only when they have the expected kind.
    /// </summary>
    private bool TryProjectCatalog(JsonElement source, int branchId, out JsonElement projection)
    {
        projection = default;
        if (source.ValueKind != JsonValueKind.Object || !JsonRules.UniqueProperties(source) ||
            !source.TryGetProperty("queries", out JsonElement queries) ||
            queries.ValueKind != JsonValueKind.Array)
            return false;
        var permitted = options.Reports.Where(r => r.BranchId == branchId).Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
        var canonical = new Dictionary<string, object?>();
        if (source.TryGetProperty("pluginVersion", out JsonElement plugin) && plugin.ValueKind == JsonValueKind.String)
            canonical["plugin"] = plugin.Clone();
        if (source.TryGetProperty("limits", out JsonElement limits) && limits.ValueKind == JsonValueKind.Object)
            canonical["limits"] = limits.Clone();
        canonical["queries"] = queries.EnumerateArray()
            .Where(q => q.ValueKind == JsonValueKind.Object &&
                        q.TryGetProperty("name", out JsonElement name) &&
                        name.ValueKind == JsonValueKind.String &&
                        permitted.Contains(name.GetString()!))
            .Select(q => q.Clone())
            .ToArray();
        projection = JsonSerializer.SerializeToElement(canonical);
        return true;
    }

    public void Dispose() => http.Dispose();
}
