namespace Obremex.Core.Data;

/// <summary>One row of the Orders board, with the header totals already rolled up.</summary>
public sealed record TabSummary(
    long Id,
    string TableNumber,
    string WaiterName,
    long? WaiterId,
    string CustomerName,
    string OpenedAt,
    double Total,
    double Paid,
    int ItemCount,
    bool IsTakeaway,
    string Status,
    string ClosedAt,
    bool BillPrinted,
    string Source)
{
    /// <summary>What the customer still owes NOW (total − paid), rounded for money.</summary>
    public double Balance => Math.Round(Total - Paid, 2);

    /// <summary>The card title, e.g. "Table 4". Never null.</summary>
    public string Title => string.IsNullOrWhiteSpace(TableNumber)
        ? (string.IsNullOrWhiteSpace(CustomerName) ? (IsTakeaway ? $"Takeaway #{Id}" : $"Tab #{Id}") : CustomerName)
        : $"Table {TableNumber}";

    /// <summary>How long the tab has been open, for the "open 42 min" sub-line.</summary>
    public string Age
    {
        // Computed on every read against local time, so the value changes as the tab stays open.
        get
        {
            // An unparsable or empty OpenedAt gives an empty sub-line rather than throwing.
            if (!DateTime.TryParse(OpenedAt, out var opened)) return "";
            // The cast truncates toward zero, so 59.9 minutes shows as 59; a future OpenedAt gives
            // a negative count and falls into "just now".
            var minutes = (int)(DateTime.Now - opened).TotalMinutes;
            if (minutes < 1) return "just now";
            if (minutes < 60) return $"{minutes} min";
            // Under a day, whole hours plus leftover minutes, e.g. 135 minutes gives "2 h 15 min".
            if (minutes < 1440) return $"{minutes / 60} h {minutes % 60} min";
            // Past a day the age is shown as the opening date and time, e.g. "3 Mar 21:15", not as
            // a duration.
            return opened.ToString("d MMM HH:mm");
        }
    }
}

/// <summary>One line inside an open tab.</summary>
public sealed record TabItem(
    long Id,
    long ProductId,
    string Name,
    double Qty,
    double UnitPrice,
    double LineTotal,
    bool IsBucket,
    int? BucketSize,
    bool IsExchange,
    string CreatedAt,
    bool Synced);

/// <summary>One recorded payment (partial payments are just several of these).</summary>
public sealed record Payment(long Id, double Amount, string Mode, string Reference, string PaidAt);

/// <summary>A payment as the till enters it — one leg of a possibly split sale.</summary>
public sealed record PaymentLine(string Mode, double Amount, string Reference = "");

/// <summary>
/// Payment modes by country, with the friendly label for the receipt.
/// </summary>
public static class PaymentModes
{
    /// <summary>The modes offered for a country; unknown country gets the full set.</summary>
    public static IReadOnlyList<string> For(string country) => country switch
    {
        "UG" => ["cash", "momo", "airtel", "card"],
        "KE" => ["cash", "mpesa", "airtel", "card"],
        _ => ["cash", "momo", "airtel", "mpesa", "card"],
    };

    /// <summary>Human label for the receipt ("MTN MoMo", "Airtel Money", ...).</summary>
    public static string Label(string mode) => mode switch
    {
        "cash" => "Cash",
        "momo" => "MTN MoMo",
        "airtel" => "Airtel Money",
        "mpesa" => "M-Pesa",
        "card" => "Card",
        "account" => "Customer account",
        _ => mode,
    };
}
