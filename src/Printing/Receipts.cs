/*
 * Turns repository data into ESC/POS byte arrays for thermal slips by chaining calls on an EscPos
 * builder, whose constructor always starts the stream with a printer reset. Tab loads the tenant,
 * the tab, its totals row, items and payments, then prints a header, the item table, the totals,
 * any cash advances, the payments, and closing text before feeding and cutting. TestPage prints
 * settings and ruler lines for checking paper width. DrawerOnly emits only the reset and the
 * drawer kick.
 */
using Obremex.Core.Data;
using Obremex.Core.Text;

namespace Obremex.Core.Printing;

/// <summary>
/// Builders for the printed slips.
/// </summary>
public static class Receipts
{
    /// <summary>Item log: business header, bill no./table/customer, items
    /// (with qty × unit for >1), subtotals, discount, total, optional cash
    /// advance line, then total-to-pay and per-mode payment breakdown.</summary>
    public static byte[] Tab(long tabId, int width, bool kickDrawer = false)
    {
        var t = Repo.Tenant();
        var tab = Repo.Tab(tabId) ?? throw new InvalidOperationException("Tab not found.");
        var tr = Repo.TabRow(tabId);
        var items = Repo.Items(tabId);
        var pays = Repo.Payments(tabId);
        // An open tab prints as a bill with a not-a-receipt banner; any other status prints as a
        // receipt.
        bool isOpen = tab.Status == "open";

        var e = new EscPos(width);
        if (kickDrawer) e.KickDrawer();
        // Big doubles character width, so the name wraps at half the width: 48-column paper gives
        // 24 large characters per line.
        e.Center().Bold(true).Big(true).Wrapped(t?.Name ?? "Obremex", width / 2).Big(false).Bold(false);
        if (!string.IsNullOrWhiteSpace(t?.Tagline)) e.Wrapped(t!.Tagline!);
        if (!string.IsNullOrWhiteSpace(t?.Address)) e.Wrapped(t!.Address!);
        if (!string.IsNullOrWhiteSpace(t?.Phone)) e.Line("Tel " + t!.Phone);

        e.Left().Rule('-');
        if (isOpen) e.Center().Bold(true).Line("** BILL - NOT A RECEIPT **").Bold(false).Left();
        e.Row((isOpen ? "Bill" : "Receipt") + " / Tab", "#" + tabId);
        if (!string.IsNullOrWhiteSpace(tab.TableNumber)) e.Row("Table", tab.TableNumber!);
        if (!string.IsNullOrWhiteSpace(tab.CustomerName)) e.Row("Customer", tab.CustomerName!);
        if (tab.WaiterName != null) e.Row("Served by", tab.WaiterName);
        e.Row("Date", Pretty(tab.ClosedAt ?? Clock.Now()));
        if (tab.IsTakeaway) e.Row("Order type", "Takeaway");
        e.Rule('-');

        // Columns add up to the full width (name + 5 for qty + 11 for total), so the name gets 32
        // characters on 48-column paper and 16 on 32-column paper.
        int nameW = width - 16;
        e.Bold(true).Line("Item".PadRight(nameW) + "Qty".PadLeft(5) + "Total".PadLeft(11)).Bold(false);
        foreach (var it in items)
        {
            var nm = EscPos.Wrap(it.Name + (it.IsBucket ? $" (bucket of {it.BucketSize})" : "") + (it.IsExchange ? " (exchange)" : ""), nameW);
            string q = Money.Qty(it.Qty), amt = Money.Format(it.LineTotal);
            // When qty or amount overflows its column, the first name line prints alone and "qty x
            // amount" follows, right-aligned across the whole width.
            if (q.Length <= 5 && amt.Length <= 11)
                e.Line(nm[0].PadRight(nameW) + q.PadLeft(5) + amt.PadLeft(11));
            else                                              // long name / big qty / big amount → label line, value line
                e.Line(nm[0]).Line((q + " x  " + amt).PadLeft(width));
            foreach (var cont in nm.Skip(1)) e.Line("  " + cont);
            // Bucket lines skip the unit price, since their quantity counts buckets.
            if (it.Qty > 1 && !it.IsBucket) e.Line("  @ " + Money.Format(it.UnitPrice));
        }
        e.Rule('-');
        e.Row("Subtotal", Money.Format(Db.D(tr, "subtotal")));
        if (Db.D(tr, "packaging_total") > 0) e.Row("Packaging", Money.Format(Db.D(tr, "packaging_total")));
        if (Db.D(tr, "rider_cost") > 0) e.Row("Delivery", Money.Format(Db.D(tr, "rider_cost")));
        if (Db.D(tr, "discount_amount") > 0) e.Row("Discount", "-" + Money.Format(Db.D(tr, "discount_amount")));
        e.Bold(true).Tall(true).Row("TOTAL " + t?.Currency, Money.Format(tab.Total)).Tall(false).Bold(false);

        // Payments with negative amounts are cash advances, printed as positive additions. A total
        // of 100 with a -20 advance gives TOTAL TO PAY 100 - (-20) = 120.
        var advances = pays.Where(x => x.Amount < 0).ToList();
        foreach (var c in advances) e.Row(c.Reference ?? "Cash advance", "+" + Money.Format(-c.Amount));
        if (advances.Count > 0) e.Bold(true).Row("TOTAL TO PAY", Money.Format(tab.Total - advances.Sum(a => a.Amount))).Bold(false);

        var realPays = pays.Where(x => x.Amount > 0).ToList();
        if (realPays.Count > 0)
        {
            e.Rule('-').Bold(true).Line("Payments").Bold(false);
            foreach (var p in realPays)
                e.Row(PaymentModes.Label(p.Mode) + (string.IsNullOrWhiteSpace(p.Reference) ? "" : " (" + p.Reference + ")"), Money.Format(p.Amount));
            // The balance nets every payment, advances included. With total 100 and 120 paid, it
            // is -20 and prints as Change 20. The 0.01 margin keeps rounding noise from printing a
            // line.
            double bal = Math.Round(tab.Total - pays.Sum(x => x.Amount), 2);
            if (bal > 0.01) e.Bold(true).Row("Balance (credit)", Money.Format(bal)).Bold(false);
            if (bal < -0.01) e.Row("Change", Money.Format(-bal));
        }
        else if (!isOpen && !string.IsNullOrEmpty(Db.S(tr, "credit_due_at")))
            e.Rule('-').Bold(true).Row("On credit", Money.Format(tab.Total)).Bold(false);

        // Merchant payment instructions printed for the customer.
        e.Rule('-').Center();
        if (!string.IsNullOrWhiteSpace(t?.MomoDetails)) e.Wrapped("MTN MoMo: " + t!.MomoDetails!.Trim());
        if (!string.IsNullOrWhiteSpace(t?.AirtelDetails)) e.Wrapped("Airtel Money: " + t!.AirtelDetails!.Trim());
        e.Wrapped(isOpen ? "Please pay at the counter. Thank you!" : "Thank you for your business!");
        e.Line("Powered by Obremex POS - 0700 123 456");
        e.Left().Feed(4).Cut();
        return e.Bytes;
    }

    /// Printer test page: details, then ruler lines to check the paper width.
    public static byte[] TestPage(string? business, string printer, int width)
    {
        var e = new EscPos(width);
        e.Center().Bold(true).Big(true).Line("OBREMEX").Big(false).Bold(false).Line("Printer test").Left().Rule('-');
        // Only width 48 gets a paper-size label; other widths show just the character count.
        e.Row("Business", business ?? "-").Row("Printer", printer)
         .Row("Paper", width == 48 ? "80mm (48 chars)" : width + " chars").Row("Time", Clock.Now());
        // The digit line repeats 0-9, so the last digit that fits shows how many columns the paper
        // holds.
        e.Rule('-').Line(new string('1', width)).Line(string.Concat(Enumerable.Range(0, width).Select(i => (char)('0' + i % 10))));
        e.Line("If the line above fills the paper exactly,").Line("the paper width is right.").Feed(4).Cut();
        return e.Bytes;
    }

    /// <summary>
    /// The width has no effect here because no text is printed.
    /// </summary>
    public static byte[] DrawerOnly() => new EscPos(48).KickDrawer().Bytes;

    /// <summary>
    /// A timestamp that does not parse is printed unchanged instead of failing the slip.
    /// </summary>
    private static string Pretty(string at) =>
        DateTime.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture) : at;
}
