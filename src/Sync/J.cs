using System.Globalization;
using System.Text.Json;

namespace Obremex.Core.Sync;

/// <summary>
/// Readers for the hub's JSON. The hub is PHP, so numbers may come as numeric strings and flags as
/// true/false, 1/0 or "1"/"0"; an absent or null property reads as missing.
/// </summary>
static class J
{
    public static JsonElement? Get(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    public static bool Has(JsonElement el, string name) => Get(el, name) is not null;

    public static string? Str(JsonElement el, string name) =>
        Get(el, name) is not { } v ? null : v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();

    public static double? Dbl(JsonElement el, string name) =>
        double.TryParse(Str(el, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static long? Lng(JsonElement el, string name) =>
        long.TryParse(Str(el, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
        : Dbl(el, name) is { } d ? (long)d : null;

    public static bool Bool(JsonElement el, string name, bool @default = false) => Get(el, name) is not { } v ? @default : v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => Dbl(el, name) is { } d ? d != 0 : @default,
    };
}
