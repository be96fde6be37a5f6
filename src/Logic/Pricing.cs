/*
 * Prices one order line from a product and the options asked for, then sums lines into an order
 * total. Calculate picks one unit price (bucket first, then refill exchange, then list price),
 * adds takeaway packaging per unit and snapshots cost; Totals adds line totals, rider cost and a
 * capped discount.
 */
using Obremex.Core.Data;

namespace Obremex.Core.Logic;

public static class Pricing
{
    public sealed record Result(
        double UnitPrice,
        double PackagingCost,
        double LineTotal,
        double? CostPriceSnapshot,
        int? BucketSizeSnapshot,
        bool IsBucket,
        bool IsExchange);

    /// <summary>One line's price and cost, given what is asked for. Packaging is
    /// only charged on takeaway.</summary>
    public static Result Calculate(Product p, double qty, bool requestBucket, bool requestExchange, bool isTakeaway)
    {
        var bucket = requestBucket && p.IsBucketEligible;
        var exchange = requestExchange && p.IsRefillable && p.RefillPrice.HasValue;

        int? bucketSize = null;
        double unitPrice;
        if (bucket)
        {
            unitPrice = p.BucketPrice ?? 0; // per-unit money, times qty
            bucketSize = p.BucketSize;
        }
        else if (exchange) unitPrice = p.RefillPrice!.Value;
        else unitPrice = p.Price;

        double pkg = isTakeaway ? p.PackagingCost : 0;
        // A bucket's cost is scaled by its size: cost 2 and size 10 give 20.
        double? cost = p.CostPrice is null ? null : bucket && bucketSize.HasValue ? p.CostPrice.Value * bucketSize.Value : p.CostPrice.Value;

        return new Result(unitPrice, pkg, (unitPrice + pkg) * qty, cost, bucketSize, bucket, exchange);
    }

    public static (double Subtotal, double PackagingTotal, double DiscountAmount, double Total) Totals(
        IEnumerable<(double LineTotal, double Packaging)> lines, double riderCost, string discountType, double discountValue)
    {
        double subtotal = 0, packagingTotal = 0;
        foreach (var (lineTotal, packaging) in lines)
        {
            subtotal += lineTotal;
            packagingTotal += packaging;
        }
        // Percent is capped at 100 and rounded to a whole amount (10% of 1250 gives 125); a fixed
        // amount never exceeds the subtotal; any other type gives none.
        double discount = discountType switch
        {
            "percent" => Math.Round(subtotal * Math.Min(100, discountValue) / 100),
            "amount" => Math.Min(subtotal, discountValue),
            _ => 0,
        };
        // Packaging is already inside each line total, so packagingTotal is reported but not added
        // again.
        return (subtotal, packagingTotal, discount, subtotal + riderCost - discount);
    }
}
