/*
 * Prints a tab's bill and then its receipt as printer bytes, reads them back with SlipPreview, and
 * checks the layout, the wording and the cash drawer kick.
 */
using Obremex.Core.Data;
using Obremex.Core.Printing;

namespace Obremex.Core.Tests;

public class PrintingTests : TillTest
{
    [Fact]
    public void A_bill_and_then_a_receipt_print_and_read_back_as_lines()
    {
        SeedReference();
        var tab = Repo.OpenTab(1, "5", 2, false, null);
        // Two Pilsners at 5,000 make 10,000 and the bucket line makes 20,000, so the tab comes to
        // 30,000.
        Repo.AddItem(tab, P(101), 2, false, false, 2);
        Repo.AddItem(tab, P(102), 1, true, false, 2);

        var bill = SlipPreview.Read(Receipts.Tab(tab, 32), 32, out var kicks);
        Assert.False(kicks);
        Assert.Equal(("Test Bar", true, 2), (bill[0].Text, bill[0].Bold, bill[0].ScaleX));
        var text = bill.Select(l => l.Text).ToList();
        Assert.Contains("** BILL - NOT A RECEIPT **", text);
        // At width 32 this line is exactly 32 characters: the name padded to 20, the quantity,
        // then the amount right-aligned.
        Assert.Contains("Pilsner 500ml       2     10,000", text);
        Assert.Contains("  @ 5,000", text);
        Assert.Contains("Lager 500ml         1     20,000", text);
        Assert.Contains("  (bucket of 5)", text);
        Assert.Contains("MTN MoMo: 0772 123456", text);
        Assert.True(bill[^1].IsCut);
        Repo.MarkBillPrinted(tab);
        Assert.True(Repo.Tab(tab)!.BillPrinted);

        // Only 10,000 of the 30,000 is paid, so the receipt shows the other 20,000 as a credit
        // balance.
        Repo.CloseTab(tab, [new("cash", 10000)], 2);
        var receipt = SlipPreview.Read(Receipts.Tab(tab, 48, kickDrawer: true), 48, out kicks);
        Assert.True(kicks);
        Assert.DoesNotContain(receipt, l => l.Text.Contains("BILL"));
        Assert.Contains(receipt, l => l.Text.StartsWith("Receipt / Tab") && l.Text.EndsWith("#" + tab));
        Assert.Contains(receipt, l => l.Text.StartsWith("Cash ") && l.Text.EndsWith(" 10,000"));
        Assert.Contains(receipt, l => l.Bold && l.Text.StartsWith("Balance (credit)") && l.Text.EndsWith(" 20,000"));
    }

    [Fact]
    public void The_test_page_fills_the_width_and_the_drawer_kick_prints_nothing()
    {
        var page = SlipPreview.Read(Receipts.TestPage("Test Bar", "Front till", 32), 32, out var kicks);
        Assert.False(kicks);
        // A row of 32 ones shows the test page uses the whole width it is given.
        Assert.Contains(new string('1', 32), page.Select(l => l.Text));

        Assert.Empty(SlipPreview.Read(Receipts.DrawerOnly(), 48, out kicks));
        Assert.True(kicks);
    }
}
