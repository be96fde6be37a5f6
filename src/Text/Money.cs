using System.Globalization;

namespace Obremex.Core.Text;

/// <summary>Amounts and quantities as the slips and the log show them.</summary>
public static class Money
{
    /// <summary>Thousands separators; no decimals when whole ("45,000"), else two ("12.50").</summary>
    public static string Format(double amount) =>
        amount.ToString(Math.Round(amount, 2) % 1 == 0 ? "#,0" : "#,0.00", CultureInfo.InvariantCulture);

    /// <summary>"2", "1.5".</summary>
    public static string Qty(double qty) => qty.ToString("0.###", CultureInfo.InvariantCulture);
}
