/*
 * Immutable records carry users, products, customers and a till's daily sales, with computed
 * properties deriving permissions, labels and departments from stored strings.
 */
using System;
using System.Text.Json;

namespace Obremex.Core.Data;

public sealed record User(
    long Id,
    long TenantId,
    string Name,
    string Username,
    string PasswordHash,
    string PinHash,
    string Role,
    bool IsActive)
{
    /// <summary>
    /// Role matching is exact and case-sensitive, so "Manager" gets no management rights.
    /// </summary>
    public bool IsManagement => Role is "supervisor" or "manager";
    public bool CanSeeDashboard => IsManagement || Role == "director";
    /// <summary>
    /// Every role except director and linen_attendant may use tabs, including an empty or unknown
    /// role.
    /// </summary>
    public bool CanUseTabs => Role is not ("director" or "linen_attendant");
    /// <summary>
    /// Only the first letter is upper-cased and underscores become spaces, so "linen_attendant"
    /// gives "Linen attendant"; the length check keeps Role[0] from throwing on an empty role.
    /// </summary>
    public string RoleLabel => Role.Length == 0 ? "" : char.ToUpperInvariant(Role[0]) + Role[1..].Replace('_', ' ');
}

public sealed record Product(
    long Id,
    string Name,
    string Type,
    string Category,
    double Price,
    double? CostPrice,
    double PackagingCost,
    bool IsBucketEligible,
    int? BucketSize,
    double? BucketPrice,
    bool IsRefillable,
    double? RefillPrice,
    string? Barcode,
    string? BaseUnit)
{
    /// <summary>
    /// Unmatched types fall to "Other", and "fuel_shop" lands in Shop, not Fuel.
    /// </summary>
    public string Department => Type switch
    {
        "drink" => "Bar",
        "food" => "Kitchen",
        "shop" or "fuel_shop" => "Shop",
        "sauna" or "massage" => "Spa",
        "car_wash" => "Car wash",
        "gym" => "Gym",
        "salon" => "Salon",
        "fuel" => "Fuel",
        _ => "Other",
    };
}

public sealed record Customer(long Id, string Name, string? Phone)
{
    /// <summary>
    /// A blank name falls back to "Customer", so an empty name with phone "555" gives "Customer ·
    /// 555".
    /// </summary>
    public string Label => (string.IsNullOrWhiteSpace(Name) ? "Customer" : Name)
        + (string.IsNullOrWhiteSpace(Phone) ? "" : " · " + Phone);
}

/// <summary>A product as management edits it, inactive ones included.</summary>
public sealed record ManagedProduct(
    long Id,
    string Name,
    string Type,
    string? Category,
    double Price,
    double? CostPrice,
    string? BaseUnit,
    string? Barcode,
    bool TrackStock,
    bool IsActive);

/// <summary>One business day's takings as this till recorded them.</summary>
public sealed record LocalSales(
    List<(string Label, int Count, double Amount)> ByMode,
    double Total,
    double Cash,
    int ClosedTabs,
    double ClosedTotal,
    List<(string Name, double Qty, double Amount)> TopItems,
    int OpenTabs,
    double OpenTotal);
