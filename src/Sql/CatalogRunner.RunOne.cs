using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace GizmoV3.Plugin.FenmeNo.Sql;

public static partial class CatalogRunner
{
    /// <summary>
    /// Runs one entry inside the report's transaction. The SQL is built in the same order as the
    /// render preview: conditions, then schedules, then list expansion. Rows and cells are charged
    /// to the report-wide budget as they are read. In a batch (isolateErrors) each entry runs under
    /// its own savepoint, and a failing entry yields a result carrying its error instead of ending
    /// the batch; budget overruns and cancellation still end it.
    /// </summary>
    internal static async Task<Result> RunOneAsync(
        DbConnection connection,
        DbTransaction transaction,
        SqlCatalog.Entry entry,
        Dictionary<string, object?> values,
        SqlReportBudget budget,
        bool isolateErrors,
        CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var savepoint = "q" + Guid.NewGuid().ToString("N");
        var saved = isolateErrors && transaction.SupportsSavepoints;
        if (saved) await transaction.SaveAsync(savepoint, cancellationToken);
        try
        {
            var conditioned = SqlTemplate.ApplySchedules(SqlTemplate.ApplyConditions(entry.Sql, values!), values!);
            var (sql, parameters) = SqlTemplate.ExpandLists(conditioned, values!, parameter => TypeOf(entry, parameter));
            if (sql.Contains("/*#", StringComparison.Ordinal))
                throw new FormatException($"{entry.Name}: unreplaced placeholder");

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.CommandTimeout = entry.TimeoutSeconds;
            foreach (var (name, value) in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@" + name;
                parameter.DbType = SqlCatalog.DbTypeOf(TypeOf(entry, name));
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
            var columns = Enumerable.Range(0, reader.FieldCount)
                .Select(i => new Column(reader.GetName(i), reader.GetDataTypeName(i))).ToArray();
            var rows = new List<object?[]>();
            while (await reader.ReadAsync(cancellationToken))
            {
                if (rows.Count == MaxRows) throw new TooManyRowsException(entry.Name);
                budget.ReserveRow(reader.FieldCount);
                var row = new object?[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                    row[i] = await budget.ReadCellAsync(reader, i, cancellationToken);
                rows.Add(row);
            }
            return new Result(entry.Name, entry.Hash, columns, rows, clock.ElapsedMilliseconds);
        }
        catch (Exception ex) when (isolateErrors && ex is not (SqlReportBudget.ExceededException or OperationCanceledException))
        {
            if (saved) await transaction.RollbackAsync(savepoint, CancellationToken.None);
            return new Result(entry.Name, entry.Hash, [], [], clock.ElapsedMilliseconds, Error: ex.Message);
        }
    }
}
