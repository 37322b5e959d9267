/*
 * Checks that the context runs on SQL Server, then runs each catalog entry with its values in
 * input order inside one transaction on the context's connection, adding one Result per entry. A
 * single budget object is shared by every entry of the call. The transaction is rolled back and
 * disposed before the connection is closed, and the connection is closed only if this method
 * opened it.
 */
using System.Data;
using Gizmo.DAL.Contexts;
using Microsoft.EntityFrameworkCore;

namespace GizmoV3.Plugin.FenmeNo.Sql;

// Executes curated catalog entries against SQL Server, in one read-committed
// transaction that is always rolled back, never committed.
public static partial class CatalogRunner
{
    /// <summary>
    /// Row cap that TooManyRowsException names in its message.
    /// </summary>
    public const int MaxRows = 500_000;

    public static async Task<IReadOnlyList<Result>> RunAsync(
        IGizmoDbContextProviderConcrete provider,
        IReadOnlyList<(SqlCatalog.Entry Entry, Dictionary<string, object?> Values)> work,
        CancellationToken cancellationToken)
    {
        using var db = provider.GetDbNonProxyContext();
        var providerName = db.Database.ProviderName ?? "unknown";
        // A case-insensitive substring test, so any provider name containing "SqlServer" passes; a
        // null name becomes "unknown" and throws.
        if (!providerName.Contains("SqlServer", StringComparison.OrdinalIgnoreCase))
            throw new UnsupportedDatabaseException(providerName);

        var connection = db.Database.GetDbConnection();
        // Records whether the connection was already open, so one that something else opened is
        // left open for it.
        var openedHere = connection.State != ConnectionState.Open;
        if (openedHere) await connection.OpenAsync(cancellationToken);

        var results = new List<Result>(work.Count);
        var budget = new SqlReportBudget();
        try
        {
            var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
            try
            {
                foreach (var (entry, values) in work)
                    results.Add(await RunOneAsync(connection, transaction, entry, values, budget, isolateErrors: work.Count > 1, cancellationToken));
            }
            finally
            {
                // Uses CancellationToken.None so that a cancelled caller still gets the rollback.
                try { await transaction.RollbackAsync(CancellationToken.None); }
                catch { /* never mask the real result or error */ }
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            // Runs after the transaction is disposed, so the connection is never closed under a
            // live transaction.
            if (openedHere) await connection.CloseAsync();
        }
        return results;
    }

    /// <summary>
    /// Returns the declared type of the first parameter in declared order whose name matches
    /// case-insensitively, or, for list parameters, whose name plus an underscore prefixes the
    /// command name. For example, list parameter "ids" matches "ids_0" and "IDS_3". Anything
    /// unmatched falls back to "string".
    /// </summary>
    internal static string TypeOf(SqlCatalog.Entry entry, string commandParameter)
    {
        foreach (var parameter in entry.Params)
        {
            if (parameter.Name.Equals(commandParameter, StringComparison.OrdinalIgnoreCase))
                return parameter.Type;
            if (parameter.IsList && commandParameter.StartsWith(parameter.Name + "_", StringComparison.OrdinalIgnoreCase))
                return parameter.Type;
        }
        return "string";
    }

    public sealed record Column(string Name, string Type);

    public sealed record Result(
        string Name,
        string Hash,
        IReadOnlyList<Column> Columns,
        List<object?[]> Rows,
        long ElapsedMs,
        string? Error = null);

    public sealed class UnsupportedDatabaseException(string provider)
        : Exception($"catalog queries are written for SQL Server, this Gizmo runs on {provider}");

    public sealed class TooManyRowsException(string name)
        : Exception($"{name} returned more than {MaxRows} rows — narrow the range");
}
