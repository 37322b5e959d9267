using System.Text.Json;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Extensibility.Abstractions;
using GizmoV3.Plugin.FenmeNo.Sql;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

/// <summary>
/// Named-query execution surface for the FenmeNo web application. A client sends a query
/// NAME and typed parameters — never SQL text. Names are resolved against the compiled
/// catalog (<see cref="SqlCatalog"/>): an unknown query name is a 404 and a parameter that
/// fails to bind is a 400.
/// Authentication: Basic auth with the access-web-api policy.
/// </summary>
[ModuleController]
[ApiController]
[Route("/api/fenmeno/sql")]
[Authorize(AuthenticationSchemes = "Basic", Policy = "access-web-api")]
public class SqlController(IGizmoDbContextProviderConcrete provider, ILogger<SqlController> logger) : ControllerBase
{
  /// <summary>
  /// Shared by every JSON response: camelCase names, and null members such as overrideErrors or
  /// error are left out.
  /// </summary>
  private static readonly JsonSerializerOptions _json = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
  };

  private readonly IGizmoDbContextProviderConcrete _provider = provider;
  private readonly ILogger<SqlController> _logger = logger;

  /// <summary>
  /// The catalog itself, for the client's startup verify. A plugin pair that
  /// updates independently must know whether the loaded plugin can serve the queries the
  /// app needs — version alone cannot say, since one version can run with different DLLs.
  /// No SQL text is included: the web app never receives it. The result lists each query's
  /// name, hash and parameters.
  /// </summary>
  [HttpGet("catalog")]
  public IActionResult Catalog()
    => Json(new
    {
      pluginVersion = PluginManifest.Version,
      limits = new
      {
        maxQueriesPerBatch = 50,
        maxRowsPerQuery = 100000,
        maximumPayloadBytesPerReport = SqlReportBudget.MaxMaterializedBytes,
        maximumDatabasePayloadBytesPerPackage = SqlReportBudget.MaxResponseBytes,
        maximumActiveReports = SqlReportBudget.MaxConcurrentReports
      },
      overrideErrors = SqlCatalog.OverrideErrors.Count > 0 ? SqlCatalog.OverrideErrors : null,
      queries = SqlCatalog.Entries.Values
        .OrderBy(e => e.Name, StringComparer.Ordinal)
        .Select(e => new
        {
          e.Name,
          e.Hash,
          e.Source,
          timeoutSeconds = e.TimeoutSeconds,
          parameters = e.Params.Select(p => new { p.Name, type = p.Type + (p.IsList ? "[]" : string.Empty), p.Optional })
        })
    });

  /// <summary>Execute catalog query <paramref name="name"/>.</summary>
  [HttpPost("query/{name}")]
  public async Task<IActionResult> Query(string name, [FromBody] QueryRequest request,
      CancellationToken cancellationToken)
  {
    var entry = SqlCatalog.Find(name);
    if (entry == null) return UnknownQuery(name);

    Dictionary<string, object?> bound;
    // A null request or absent Params is passed through as null; Bind decides whether that
    // satisfies the entry's required parameters.
    try { bound = SqlCatalog.Bind(entry, request?.Params); }
    catch (SqlCatalog.BindingException ex) { return BadParams(ex.Message); }

    // The catalog entry and bound values are handed over as a one-item batch, so a single query
    // takes the same report slot and limits as a batch.
    return await ExecuteAsync([(entry, bound)], results => Shape(results[0]), cancellationToken);
  }

  /// <summary>
  /// Render the final SQL and parameter values the catalog would execute, without
  /// opening a database connection or starting a report. This is a preview/diagnostic
  /// endpoint and does not take a report slot.
  /// </summary>
  [HttpPost("render/{name}")]
  public IActionResult Render(string name, [FromBody] QueryRequest request)
  {
    var entry = SqlCatalog.Find(name);
    if (entry == null) return UnknownQuery(name);
    try
    {
      var bound = SqlCatalog.Bind(entry, request?.Params);
      // Conditions are applied before schedules, and list expansion runs last on the finished
      // text, the same order the execution path is expected to use.
      var conditioned = SqlTemplate.ApplySchedules(
          SqlTemplate.ApplyConditions(entry.Sql, bound), bound);
      var (sql, parameters) = SqlTemplate.ExpandLists(conditioned, bound,
          parameter => CatalogRunner.TypeOf(entry, parameter));
      return Json(new
      {
        query = entry.Name,
        entry.Hash,
        sql,
        parameters = parameters.Select(p => new
        {
          name = "@" + p.Key,
          value = p.Value,
          type = CatalogRunner.TypeOf(entry, p.Key)
        })
      });
    }
    catch (SqlCatalog.BindingException ex) { return BadParams(ex.Message); }
    catch (FormatException ex)
    {
      // A FormatException here comes from the catalog template, not the request, so it is reported
      // as a server error like on the execution path.
      return StatusCode(500, new { error = "catalog_error", message = ex.Message });
    }
  }

  /// <summary>
  /// Execute up to 50 queries in ONE round trip, returning one result per query.
  /// Results are positional and carry the caller's optional Key back because duplicate query
  /// names are legitimate (the same reference data filtered for several cards).
  /// </summary>
  [HttpPost("batch")]
  public async Task<IActionResult> Batch([FromBody] BatchRequest request, CancellationToken cancellationToken)
  {
    // An empty batch is a client error rather than an empty result.
    if (request?.Queries == null || request.Queries.Count == 0)
      return BadParams("queries is empty");
    if (request.Queries.Any(q => q == null || string.IsNullOrWhiteSpace(q.Name)))
      return BadParams("each query must contain a name");
    // The 50 here must stay equal to maxQueriesPerBatch advertised by the catalog endpoint.
    if (request.Queries.Count > 50)
      return BadParams("at most 50 queries per batch");

    // Every name is checked before any binding, so one 404 lists all unknown names at once, each
    // only once.
    var unknown = request.Queries.Where(q => SqlCatalog.Find(q.Name) == null)
        .Select(q => q.Name).Distinct().ToList();
    if (unknown.Count > 0) return UnknownQuery(unknown.ToArray());

    var work = new List<(SqlCatalog.Entry entry, Dictionary<string, object?> bound)>(request.Queries.Count);
    foreach (var item in request.Queries)
    {
      // Find cannot return null here because unknown names were rejected above.
      var entry = SqlCatalog.Find(item.Name)!;
      // The first binding failure aborts the whole batch; the message is prefixed with the Key, or
      // the Name when no Key was sent, to show which item failed.
      try { work.Add((entry, SqlCatalog.Bind(entry, item.Params))); }
      catch (SqlCatalog.BindingException ex) { return BadParams($"{item.Key ?? item.Name}: {ex.Message}"); }
    }

    return await ExecuteAsync(work, results => new
    {
      results = results.Select((result, i) => Shape(result, request.Queries[i].Key ?? request.Queries[i].Name))
    }, cancellationToken);
  }

  /// <summary>
  /// The one execution path shared by the single and batch endpoints:
  /// admit a report against the shared budget, run the work, shape the payload and
  /// hand the lease to the response so the slot is held until the result is fully sent.
  /// </summary>
  private async Task<IActionResult> ExecuteAsync(
      IReadOnlyList<(SqlCatalog.Entry entry, Dictionary<string, object?> bound)> work,
      Func<IReadOnlyList<CatalogRunner.Result>, object> shape, CancellationToken cancellationToken)
  {
    // A null lease means the shared budget has no free slot; the request is refused rather than
    // queued.
    IDisposable? lease = SqlReportBudget.TryAcquire();
    if (lease == null)
    {
      // Never a silent wait behind other reports: a busy server sheds the request.
      Response.Headers.RetryAfter = "2";
      return StatusCode(429, new
      {
        error = "reports_busy",
        message = "Two reports are already executing or being sent; retry shortly"
      });
    }
    // Registering the lease with the response releases the slot when the response is disposed,
    // even if writing the body fails or the client disconnects.
    HttpContext?.Response.RegisterForDispose(lease);
    try
    {
      var results = await CatalogRunner.RunAsync(_provider, work, cancellationToken);
      var result = new SqlReportResult(shape(results), _json, lease);
      // Ownership of the lease passes to the result; clearing the local keeps the finally block
      // from releasing a slot that is still needed while the body is written.
      lease = null;
      return result;
    }
    catch (SqlReportBudget.ExceededException ex)
    {
      return StatusCode(413, new { error = "report_budget_exceeded", message = ex.Message });
    }
    catch (CatalogRunner.UnsupportedDatabaseException ex)
    {
      // A schema too different to emulate is a refusal (501), never a guessed empty result.
      return StatusCode(501, new { error = "unsupported_database", message = ex.Message });
    }
    catch (CatalogRunner.TooManyRowsException ex)
    {
      return StatusCode(413, new { error = "too_many_rows", message = ex.Message });
    }
    catch (FormatException ex)
    {
      // A catalog/authoring error (unknown/unconsumed parameter, unreplaced placeholder).
      // It is a 500, not a 400 — the client sent a valid request; the catalog is at fault.
      _logger.LogError(ex, "FenmeNo SQL: catalog template error");
      return StatusCode(500, new { error = "catalog_error", message = ex.Message });
    }
    catch (System.Data.Common.DbException ex)
    {
      _logger.LogWarning(ex, "FenmeNo SQL: query failed");
      return StatusCode(500, new { error = "sql_error", message = ex.Message });
    }
    catch (Exception ex) when (ex is InvalidCastException or ArgumentException or OverflowException)
    {
      // A client error inside an otherwise valid execution path: 400 with the message.
      return BadParams(ex.Message);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // Anything else is a genuine defect.
      _logger.LogError(ex, "FenmeNo SQL: unexpected failure");
      return StatusCode(500, new { error = "internal", message = ex.Message });
    }
    finally
    {
      // Only non-null on failure: a success disposes the lease with the response.
      lease?.Dispose();
    }
  }

  /// <summary>
  /// rowCount repeats Rows.Count so a client can read it without counting the array; key is null
  /// for single-query calls and then omitted from the JSON.
  /// </summary>
  private static object Shape(CatalogRunner.Result result, string? key = null) => new
  {
    key,
    name = result.Name,
    hash = result.Hash,
    error = result.Error,
    columns = result.Columns.Select(c => new { c.Name, c.Type }),
    rows = result.Rows,
    rowCount = result.Rows.Count,
    elapsedMs = result.ElapsedMs
  };

  /// <summary>UTF-8 JSON written with the shared serializer options.</summary>
  private ContentResult Json(object value)
      => Content(JsonSerializer.Serialize(value, _json), "application/json; charset=utf-8");

  private ObjectResult UnknownQuery(params string[] names)
      => NotFound(new
      {
        error = "unknown_query",
        names,
        pluginVersion = PluginManifest.Version,
        message = "This plugin build does not have these queries — update the FenmeNo plugin"
      });

  private BadRequestObjectResult BadParams(string message)
      => BadRequest(new { error = "bad_params", message });

  public sealed class QueryRequest
  {
    public JsonElement? Params { get; set; }
  }

  public sealed class BatchItem
  {
    /// <summary>Optional client correlation value, echoed back as the result Key.</summary>
    public string? Key { get; set; }
    public string Name { get; set; } = string.Empty;
    public JsonElement? Params { get; set; }
  }

  public sealed class BatchRequest
  {
    public List<BatchItem> Queries { get; set; } = [];
  }
}
