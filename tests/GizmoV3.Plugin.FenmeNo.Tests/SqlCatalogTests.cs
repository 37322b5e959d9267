/*
 * Unit tests of the SQL catalog: binding JSON values to an entry's declared parameters, rewriting
 * the SQL template for conditions, schedules and lists, and running one entry against in-memory
 * SQLite within a byte budget. Entry builds an ad-hoc catalog entry around the given SQL, and Bind
 * parses a JSON object and binds it to that entry.
 */
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Sql;
using Microsoft.Data.Sqlite;

namespace GizmoV3.Plugin.FenmeNo.Tests;

public sealed class SqlCatalogTests
{
    private static SqlCatalog.Entry Entry(string sql, params SqlCatalog.Param[] parameters)
        => new("tests.query", sql, parameters, 30, "hash");

    /// <summary>
    /// Throws SqlCatalog.BindingException when a parameter is missing, cannot be converted, or is
    /// not declared.
    /// </summary>
    private static Dictionary<string, object?> Bind(SqlCatalog.Entry entry, string json)
        => SqlCatalog.Bind(entry, JsonDocument.Parse(json).RootElement);

    [Theory]
    [InlineData("""{"mode":"day"}""", "A B D")]
    [InlineData("""{"mode":"week"}""", "A C D")]
    [InlineData("""{"mode":null}""", "A C D")]
    public void ConditionsKeepTheLiveBranchOnly(string json, string expected)
    {
        // Only the branch whose test holds is kept, along with the spaces outside the markers.
        // mode=day gives "A B D", and any other value or null gives the else branch.
        var entry = Entry("A /*#if mode=day*/B/*#else*/C/*#endif*/ D", new SqlCatalog.Param("mode", "string", false, true));
        Assert.Equal(expected, SqlTemplate.ApplyConditions(entry.Sql, Bind(entry, json)!));
    }

    [Fact]
    public void UnbalancedConditionsAreCatalogErrors()
        => Assert.Throws<FormatException>(() => SqlTemplate.ApplyConditions("A /*#if x*/ B", new Dictionary<string, object>()));

    [Fact]
    public void SchedulesWrapPastMidnightIntoTheNextDay()
    {
        var entry = Entry("WHERE 1=1 /*#schedule hours t.At*/", new SqlCatalog.Param("hours", "schedule", false, true));
        // Hours 22 to 26 on weekday 7 are split at midnight into 22 to 24 on weekday 7 and 0 to 2
        // on weekday 1. This works because 26 − 24 = 2 and the week wraps from 7 to 1.
        var sql = SqlTemplate.ApplySchedules(entry.Sql, Bind(entry, """{"hours":[{"weekday":7,"startHour":22,"endHour":26}]}""")!);
        Assert.Contains("= 7 AND DATEPART(HOUR, t.At) >= 22", sql);
        Assert.Contains("= 1 AND DATEPART(HOUR, t.At) < 2", sql);
        // An empty schedule removes the marker and adds no condition.
        Assert.Equal("WHERE 1=1 ", SqlTemplate.ApplySchedules(entry.Sql, Bind(entry, """{"hours":[]}""")!));
    }

    [Fact]
    public void ListsInlineIntegersAndParameteriseOtherTypes()
    {
        var entry = Entry("x IN @ids AND y IN @codes", new SqlCatalog.Param("ids", "int", true, false), new SqlCatalog.Param("codes", "string", true, false));
        // Binding converts "4" to the int 4, so both ids are inlined as literals, while each
        // string becomes a numbered parameter of its own.
        var (sql, parameters) = SqlTemplate.ExpandLists(entry.Sql, Bind(entry, """{"ids":[3,"4"],"codes":["a","b"]}""")!, p => CatalogRunner.TypeOf(entry, p));
        Assert.Equal("x IN (3,4) AND y IN (@codes_0, @codes_1)", sql);
        Assert.Equal(["codes_0", "codes_1"], parameters.Select(p => p.Key));
        // A list parameter that does not follow IN is refused as a format error.
        Assert.Throws<FormatException>(() => SqlTemplate.ExpandLists("x = @ids", Bind(entry, """{"ids":[1],"codes":[]}""")!, p => "int"));
    }

    [Fact]
    public async Task AnEmptyListAfterNotInMatchesEveryRow()
    {
        await using var connection = new SqliteConnection("Data Source=:memory:");
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        var entry = Entry("SELECT value FROM json_each('[1,2,3]') WHERE value NOT IN @ids", new SqlCatalog.Param("ids", "int", true, false));
        // With an empty list the NOT IN condition excludes nothing, so all three json_each rows
        // come back.
        var result = await CatalogRunner.RunOneAsync(connection, transaction, entry, Bind(entry, """{"ids":[]}"""), new SqlReportBudget(), false, CancellationToken.None);
        Assert.Equal(3, result.Rows.Count);
    }

    /// <summary>
    /// JSON strings convert to int and bool, with "1" reading as true, and a JSON number converts
    /// to a string.
    /// </summary>
    [Theory]
    [InlineData("int", "\"12\"", 12)]
    [InlineData("bool", "\"1\"", true)]
    [InlineData("string", "5", "5")]
    public void ParametersConvertToTheirDeclaredType(string type, string value, object expected)
        => Assert.Equal(expected, Bind(Entry("", new SqlCatalog.Param("p", type, false, false)), $$"""{"p":{{value}}}""")["p"]);

    /// <summary>
    /// The empty object lacks the required p, "x" is not an int, and "other" is not declared, so
    /// all three are refused.
    /// </summary>
    [Theory]
    [InlineData("""{}""")]
    [InlineData("""{"p":"x"}""")]
    [InlineData("""{"p":1,"other":2}""")]
    public void BadParametersAreRefused(string json)
        => Assert.Throws<SqlCatalog.BindingException>(() => Bind(Entry("", new SqlCatalog.Param("p", "int", false, false)), json));

    [Fact]
    public void EmbeddedCatalogHoldsTheConnectorReport()
    {
        var entry = SqlCatalog.Find("reports.audience.host-count");
        Assert.NotNull(entry);
        // The embedded report declares exactly one parameter: a required int branchId.
        Assert.Equal(new SqlCatalog.Param("branchId", "int", false, false), Assert.Single(entry.Params));
    }

    [Fact]
    public async Task RunOneReadsColumnsAndRowsWithinTheBudget()
    {
        await using var connection = new SqliteConnection("Data Source=:memory:");
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        var entry = Entry("SELECT value, 'n' || value AS label FROM json_each('[1,2,3]') WHERE value >= @min",
            new SqlCatalog.Param("min", "int", false, false));
        var result = await CatalogRunner.RunOneAsync(connection, transaction, entry, Bind(entry, """{"min":2}"""), new SqlReportBudget(), false, CancellationToken.None);
        Assert.Equal(["value", "label"], result.Columns.Select(c => c.Name));
        // SQLite returns its integers as long, hence 2L and 3L. min = 2 keeps the rows 2 and 3.
        Assert.Equal([2L, 3L], result.Rows.Select(r => r[0]));
        Assert.Equal("n3", result.Rows[1][1]);

        // The @ inside a quoted literal is not read as a parameter, so the query runs with no
        // bindings and returns the text.
        var literal = await CatalogRunner.RunOneAsync(connection, transaction, Entry("SELECT 'member@club.example' AS mail"), [], new SqlReportBudget(), false, CancellationToken.None);
        Assert.Equal("member@club.example", Assert.Single(literal.Rows)[0]);
        // With the sixth argument true, a SQL error is returned in the result's Error instead of
        // being thrown.
        var isolated = await CatalogRunner.RunOneAsync(connection, transaction, Entry("SELECT * FROM missing"), [], new SqlReportBudget(), true, CancellationToken.None);
        Assert.NotNull(isolated.Error);

        var budget = new SqlReportBudget();
        // Only 100 bytes of budget remain, too few for the rows that min = 1 selects. The overrun
        // is still thrown even though other errors are returned in the result.
        budget.ReserveBytes(SqlReportBudget.MaxMaterializedBytes - 100);
        await Assert.ThrowsAsync<SqlReportBudget.ExceededException>(() => CatalogRunner.RunOneAsync(connection, transaction, entry, Bind(entry, """{"min":1}"""), budget, true, CancellationToken.None));
    }
}
