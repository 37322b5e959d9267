using System.Globalization;
using System.Text.RegularExpressions;

namespace GizmoV3.Plugin.FenmeNo.Sql;

public static partial class SqlTemplate
{
    [GeneratedRegex(@"/\*#(if\s+(?<cond>[^*]+?)|else|endif)\s*\*/", RegexOptions.CultureInvariant)]
    private static partial Regex DirectiveRegex();

    [GeneratedRegex(@"\bIN\s+@(?<name>[A-Za-z_][A-Za-z0-9_]*)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex InListRegex();

    [GeneratedRegex(@"/\*#schedule\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s+(?<column>[^*]+?)\s*\*/", RegexOptions.CultureInvariant)]
    private static partial Regex ScheduleRegex();

    public static string ApplyConditions(string sql, IReadOnlyDictionary<string, object> values)
    {
        var output = new System.Text.StringBuilder(sql.Length);
        // Each frame records whether output was active outside the #if, the condition's result and
        // whether #else was seen, so that #endif restores the outer state when directives are
        // nested.
        var stack = new Stack<(bool WasActive, bool Condition, bool SawElse)>();
        var active = true;
        var position = 0;
        foreach (Match match in DirectiveRegex().Matches(sql))
        {
            // Text between directives is copied only while active. The directive comment itself is
            // always dropped.
            if (active) output.Append(sql, position, match.Index - position);
            position = match.Index + match.Length;
            var directive = match.Groups[1].Value;
            if (directive.StartsWith("if", StringComparison.Ordinal))
            {
                var condition = Evaluate(match.Groups["cond"].Value.Trim(), values);
                stack.Push((active, condition, false));
                // A nested #if inside an inactive region stays inactive whatever its condition:
                // active false with condition true gives false.
                active &= condition;
            }
            else if (directive == "else")
            {
                if (stack.Count == 0) throw new FormatException("#else without #if");
                var frame = stack.Pop();
                if (frame.SawElse) throw new FormatException("second #else in one #if");
                stack.Push((frame.WasActive, frame.Condition, true));
                // The #else branch is active only if the surrounding text was active and the #if
                // condition was false.
                active = frame.WasActive && !frame.Condition;
            }
            else
            {
                if (stack.Count == 0) throw new FormatException("#endif without #if");
                active = stack.Pop().WasActive;
            }
        }
        if (stack.Count > 0) throw new FormatException("#if without #endif");
        if (active) output.Append(sql, position, sql.Length - position);
        return output.ToString();
    }

    private static bool Evaluate(string condition, IReadOnlyDictionary<string, object> values)
    {
        // Supported forms: name, name=value, defined name, each optionally negated with '!'.  Values are never inserted into SQL.
        var negated = condition.StartsWith('!');
        if (negated) condition = condition[1..].Trim();
        bool result;
        if (condition.StartsWith("defined ", StringComparison.Ordinal))
        {
            var name = condition["defined ".Length..].Trim();
            result = values.TryGetValue(name, out var value) && value is not null;
        }
        else
        {
            var equal = condition.IndexOf('=');
            if (equal > 0)
            {
                var name = condition[..equal].Trim();
                var expected = condition[(equal + 1)..].Trim().Trim('\'', '"');
                // Compares the value's invariant string form, case-insensitively, with the
                // unquoted expected text, so a value of 5 matches x=5 and "Yes" matches x='yes'.
                result = values.TryGetValue(name, out var value) && value is not null && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), expected, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // A bare name is true only for a non-null value that, if it is a collection, has
                // at least one element. By contrast, defined name is true even for an empty list.
                result = values.TryGetValue(condition, out var value) && IsPresent(value);
            }
        }
        return negated ? !result : result;
    }

    private static bool IsPresent(object value) => value is not null && (value is System.Collections.ICollection collection ? collection.Count > 0 : true);

    public static string ApplySchedules(string sql, IReadOnlyDictionary<string, object> values)
    {
        return ScheduleRegex().Replace(sql, match =>
        {
            var name = match.Groups["name"].Value;
            var column = match.Groups["column"].Value.Trim();
            // A missing name, a value of another type or an empty window list removes the comment
            // without adding any filter.
            if (!values.TryGetValue(name, out var value) || value is not IReadOnlyList<ScheduleWindow> windows || windows.Count == 0)
                return string.Empty;
            var weekday = IsoWeekday(column);
            // An EndHour above 24 spills into the next day, wrapping Sunday (7) to Monday (1). For
            // example, window (5, 22, 26) matches weekday 5 from hour 22 or weekday 6 before hour
            // 2.
            var clauses = windows.Select(window => window.EndHour <= 24
                ? $"({weekday} = {window.Weekday} AND DATEPART(HOUR, {column}) >= {window.StartHour} AND DATEPART(HOUR, {column}) < {window.EndHour})"
                : $"(({weekday} = {window.Weekday} AND DATEPART(HOUR, {column}) >= {window.StartHour}) OR ({weekday} = {(window.Weekday == 7 ? 1 : window.Weekday + 1)} AND DATEPART(HOUR, {column}) < {window.EndHour - 24}))");
            return " AND (" + string.Join(" OR ", clauses) + ")";
        });
    }
    public sealed record ScheduleWindow(int Weekday, int StartHour, int EndHour);
    public static string IsoWeekday(string column) => "((DATEPART(WEEKDAY, " + column + ") + @@DATEFIRST - 2) % 7) + 1";
    public static (string Sql, List<KeyValuePair<string, object>> Parameters) ExpandLists(
        string sql,
        IReadOnlyDictionary<string, object> values,
        Func<string, string> typeOf)
    {
        var parameters = new List<KeyValuePair<string, object>>();
        var output = InListRegex().Replace(sql, match =>
        {
            var name = match.Groups["name"].Value;
            // A name with no value, a non-list value or a schedule window list leaves the IN @name
            // text unchanged.
            if (!values.TryGetValue(name, out var value) || value is not System.Collections.IList list
                || value is IReadOnlyList<ScheduleWindow>)
                return match.Value;

            // An empty list becomes an empty subquery, since IN () is not valid SQL: IN then
            // matches no rows and NOT IN every row.
            if (list.Count == 0) return "IN (SELECT NULL WHERE 1 = 0)";

            // Lists whose declared type is int or bigint are inlined as Int64 numbers, so [3, 7]
            // becomes IN (3,7) and adds no parameters.
            if (typeOf(name) is "int" or "bigint")
                return "IN (" + string.Join(",", list.Cast<object>().Select(v => Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture))) + ")";

            var names = new string[list.Count];
            for (var index = 0; index < list.Count; index++)
            {
                names[index] = $"@{name}_{index}";
                // Other lists get one parameter per element named name_index, so @ids with two
                // items becomes IN (@ids_0, @ids_1).
                parameters.Add(new KeyValuePair<string, object>($"{name}_{index}", list[index]));
            }
            return "IN (" + string.Join(", ", names) + ")";
        });
        // A list name left in the text after expansion, including one also expanded after IN, is
        // used outside IN and rejected.
        var misplaced = values.Where(value => !(value.Value is IReadOnlyList<ScheduleWindow>))
            .Where(value => value.Value is System.Collections.IList && value.Value is not string)
            .Where(value => Regex.IsMatch(output, "(?<!@)@" + Regex.Escape(value.Key) + "\\b", RegexOptions.IgnoreCase))
            .Select(pair => pair.Key).FirstOrDefault();
        if (misplaced is not null)
            throw new FormatException("list parameter @" + misplaced + " is only allowed after IN");
        // Scalars and strings are passed through as parameters under their own names. List values
        // are never added whole, and schedule windows are not added at all.
        parameters.AddRange(values.Where(value => !(value.Value is IReadOnlyList<ScheduleWindow>))
            .Where(value => value.Value is not System.Collections.IList || value.Value is string)
            .Select(value => new KeyValuePair<string, object>(value.Key, value.Value)));
        return (output, parameters);
    }
}
