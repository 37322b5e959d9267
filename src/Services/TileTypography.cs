/*
 * Checks an optional tile typography value: absent or null passes, otherwise it must be an object
 * with exactly the three scales number, name and time, each a finite number from 0.5 to 2.
 */
using System.Text.Json;

namespace GizmoV3.Plugin.FenmeNo.Services;

public static class TileTypography
{
    public static bool IsValid(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return true;
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != 3) return false;
        foreach (var name in new[] { "number", "name", "time" })
        {
            if (!value.TryGetProperty(name, out var scale) || scale.ValueKind != JsonValueKind.Number ||
                !scale.TryGetDouble(out var number) || !double.IsFinite(number) || number < 0.5 || number > 2) return false;
        }
        return true;
    }
}
