using System.Text.Json;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>
/// One installed memory module as the sampler reports it under hardware.memoryModules. Every field
/// is optional because the firmware may leave any of them blank.
/// </summary>
public sealed record HostMetricMemoryModule
{
    public const int MaximumModules = 64;
    public const int MaximumText = 64;

    public string? Slot { get; init; }
    public string? Bank { get; init; }
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
    public string? MemoryType { get; init; }
    public string? FormFactor { get; init; }
    public long? CapacityBytes { get; init; }
    public int? SpeedMhz { get; init; }
    public int? ConfiguredSpeedMhz { get; init; }

    /// <summary>
    /// Cleans each module: texts lose control characters and surrounding blanks and are cut to 64
    /// characters; a capacity outside 1 byte to 1 TiB or a speed outside 1 to 20000 MHz is dropped.
    /// Null, empty and repeated modules are dropped and at most 64 are kept; null when none is
    /// left.
    /// </summary>
    public static HostMetricMemoryModule[]? Normalize(HostMetricMemoryModule[] modules)
    {
        var empty = new HostMetricMemoryModule();
        var kept = modules.Where(module => module is not null).Select(module => new HostMetricMemoryModule
        {
            Slot = Text(module.Slot),
            Bank = Text(module.Bank),
            Manufacturer = Text(module.Manufacturer),
            PartNumber = Text(module.PartNumber),
            MemoryType = Text(module.MemoryType),
            FormFactor = Text(module.FormFactor),
            CapacityBytes = module.CapacityBytes is >= 1 and <= 1L << 40 ? module.CapacityBytes : null,
            SpeedMhz = module.SpeedMhz is >= 1 and <= 20000 ? module.SpeedMhz : null,
            ConfiguredSpeedMhz = module.ConfiguredSpeedMhz is >= 1 and <= 20000 ? module.ConfiguredSpeedMhz : null,
        }).Where(module => module != empty).Distinct().Take(MaximumModules).ToArray();
        return kept.Length == 0 ? null : kept;
    }

    private static string? Text(string? value)
    {
        if (value is null) return null;
        var text = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (text.Length > MaximumText) text = text[..MaximumText];
        return text.Length == 0 ? null : text;
    }
}

/// <summary>
/// Reads the module list leniently so a malformed list never rejects the rest of a sample: a
/// non-array gives null, non-object entries are skipped, property names match in any case, values
/// of the wrong JSON type are ignored, and at most 256 modules are kept while the whole array is
/// consumed.
/// </summary>
public sealed class HostMetricMemoryModulesConverter : JsonConverter<HostMetricMemoryModule[]?>
{
    public const int MaximumRead = 256;

    public override HostMetricMemoryModule[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            reader.Skip();
            return null;
        }
        var modules = new List<HostMetricMemoryModule>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            var element = JsonElement.ParseValue(ref reader);
            if (element.ValueKind != JsonValueKind.Object || modules.Count >= MaximumRead) continue;
            var properties = element.EnumerateObject().ToArray();
            JsonElement Find(string name) => properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
            string? Text(string name) => Find(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
            long? Integer(string name) => Find(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var number) ? number : null;
            int? Small(string name) => Integer(name) is long number and >= int.MinValue and <= int.MaxValue ? (int)number : null;
            modules.Add(new HostMetricMemoryModule
            {
                Slot = Text(nameof(HostMetricMemoryModule.Slot)),
                Bank = Text(nameof(HostMetricMemoryModule.Bank)),
                Manufacturer = Text(nameof(HostMetricMemoryModule.Manufacturer)),
                PartNumber = Text(nameof(HostMetricMemoryModule.PartNumber)),
                MemoryType = Text(nameof(HostMetricMemoryModule.MemoryType)),
                FormFactor = Text(nameof(HostMetricMemoryModule.FormFactor)),
                CapacityBytes = Integer(nameof(HostMetricMemoryModule.CapacityBytes)),
                SpeedMhz = Small(nameof(HostMetricMemoryModule.SpeedMhz)),
                ConfiguredSpeedMhz = Small(nameof(HostMetricMemoryModule.ConfiguredSpeedMhz)),
            });
        }
        return modules.ToArray();
    }

    public override void Write(Utf8JsonWriter writer, HostMetricMemoryModule[]? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        foreach (var module in value) JsonSerializer.Serialize(writer, module, options);
        writer.WriteEndArray();
    }
}
