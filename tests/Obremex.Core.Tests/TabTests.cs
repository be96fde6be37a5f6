using Obremex.Core.Data;
using Obremex.Core.Logic;

namespace Obremex.Core.Tests;

public class TabTests : TillTest
{
    public TabTests() => SeedReference();

    /// <summary>
    /// This marks a row as already on the hub under cloudId without any server.
    /// </summary>
    private static long Synced(string table, long localId, long cloudId)
    {
        using var c = Db.Open();
        Db.Exec(c, "UPDATE sync_state SET status = 'synced', cloud_id = $c WHERE local_table = $t AND local_id = $id",
            ("$c", cloudId), ("$t", table), ("$id", localId));
        return cloudId;
    }

    private static long Queued(string sql, params (string, object?)[] args)
    {
        using var c = Db.Open();
        return (long)Db.Scalar(c, sql, args)!;
    }

    [Fact]
    public void Open_tabs_show_on_the_board_and_an_accidental_one_can_be_deleted()
    {
        // The table number is trimmed, which gives "Table 4".
        var table = Repo.OpenTab(1, " 4 ", 2, false, null);
        var takeaway = Repo.OpenTab(1, null, 3, true, Repo.AddCustomer(1, "Mary", null));
        var spare = Repo.OpenTab(1, null, 3, false, null);

        Assert.Equal(3, Repo.OpenTabs().Count);
        var mine = Assert.Single(Repo.OpenTabs(2));
        Assert.Equal(("Table 4", "Peter", 0.0, "just now"), (mine.Title, mine.WaiterName, mine.Balance, mine.Age));
        Assert.Equal("Mary", Repo.Tab(takeaway)!.Title);
        // With no table and no customer, the title falls back to the local id.
        Assert.Equal($"Tab #{spare}", Repo.Tab(spare)!.Title);

        Assert.True(Repo.DeleteEmptyTab(spare));
        Assert.Null(Repo.Tab(spare));
        // A tab with no lines can be closed with no payments.
        Repo.CloseTab(table, [], 2);
        Assert.Equal(table, Assert.Single(Repo.ClosedTabs(Repo.BusinessToday())).Id);
    }

    [Fact]
    public void DeleteEmptyTab_refuses_a_tab_with_a_line_or_a_copy_on_the_hub()
    {
        var withLine = Repo.OpenTab(1, "1", 2, false, null);
        Repo.AddItem(withLine, P(101), 1, false, false, 2);
        var onHub = Repo.OpenTab(1, "2", 2, false, null);
        Synced("tabs", onHub, 900);

        Assert.False(Repo.DeleteEmptyTab(withLine));
        // Once a tab has a cloud id it can't be deleted, even when it is empty.
        Assert.False(Repo.DeleteEmptyTab(onHub));
        Assert.Equal(2, Repo.OpenTabs().Count);
    }

    [Fact]
    public void Items_are_added_priced_and_removed_with_the_total_kept()
    {
        var tab = Repo.OpenTab(1, "2", 2, false, null);
        Repo.AddItem(tab, P(101), 2, false, false, 2);
        Repo.AddItem(tab, P(102), 1, true, false, 2);
        // 2 × 5,000 plus one bucket at 20,000 = 30,000.
        Assert.Equal((30000.0, 2), (Repo.Tab(tab)!.Total, Repo.Tab(tab)!.ItemCount));

        Repo.RemoveItem(tab, Repo.Items(tab)[0].Id);

        var left = Assert.Single(Repo.Items(tab));
        Assert.Equal(("Lager 500ml", true, 5), (left.Name, left.IsBucket, left.BucketSize));
        Assert.Equal(20000, Repo.Tab(tab)!.Total);
        // The removed line never reached the hub: its insert is dropped and no deletion queued.
        Assert.Equal((2, 0), Repo.SyncBacklog());
    }

    [Fact]
    public void Pricing_takes_buckets_exchanges_takeaway_packaging_agreed_prices_and_discounts()
    {
        var tab = Repo.OpenTab(1, null, 2, true, null);
        Repo.AddItem(tab, P(102), 2, true, false, 2);                    // two buckets of 20,000
        Repo.AddItem(tab, P(103), 3, false, true, 2);                    // refills at 1,500
        Repo.AddItem(tab, P(104), 2, false, false, 2);                   // 15,000 + 1,000 packaging each
        Repo.AddItem(tab, P(104), 1, false, false, 2, agreedPrice: 12000); // packaging still on top
        Repo.AddItem(tab, P(101), 1, true, true, 2);                     // neither bucket nor refill: plain price

        Assert.Equal([40000.0, 4500, 32000, 13000, 5000], Repo.Items(tab).Select(i => i.LineTotal));
        var row = Repo.TabRow(tab)!;
        // The line totals already include packaging: 40,000 + 4,500 + 32,000 + 13,000 + 5,000 =
        // 94,500, of which 3 × 1,000 is packaging. With no discount, the total equals the
        // subtotal.
        Assert.Equal((94500.0, 3000.0, 94500.0), (Db.D(row, "subtotal"), Db.D(row, "packaging_total"), Db.D(row, "total_amount")));
        // Packaging is only charged on takeaway.
        Assert.Equal(0, Pricing.Calculate(P(104), 1, false, false, isTakeaway: false).PackagingCost);

        (double, double)[] lines = [(10000, 0), (5000, 1000)];
        // The discount is 10% of 15,000 = 1,500. The 2,000 passed third is added after it: 15,000
        // − 1,500 + 2,000 = 15,500.
        Assert.Equal((15000.0, 1000.0, 1500.0, 15500.0), Pricing.Totals(lines, 2000, "percent", 10));
        // A 20,000 discount is capped at the 15,000 subtotal, so only the 2,000 is left.
        Assert.Equal((15000.0, 1000.0, 15000.0, 2000.0), Pricing.Totals(lines, 2000, "amount", 20000));
    }

    [Fact]
    public void Closing_records_split_payments_and_puts_the_rest_on_credit()
    {
        var tab = Repo.OpenTab(1, "6", 2, false, null);
        Repo.AddItem(tab, P(101), 10, false, false, 2);

        // 10 × 5,000 = 50,000 against 40,000 paid, so 10,000 goes on credit. The zero card payment
        // is not recorded.
        Repo.CloseTab(tab, [new("cash", 20000), new("momo", 20000, " TX9 "), new("card", 0)], 3);

        Assert.Equal(40000, Repo.PaidTotal(tab));
        Assert.Equal(["Cash", "MTN MoMo"], Repo.Payments(tab).Select(p => PaymentModes.Label(p.Mode)));
        var closed = Repo.Tab(tab)!;
        Assert.Equal(("closed", 10000.0), (closed.Status, closed.Balance));
        var row = Repo.TabRow(tab)!;
        Assert.NotNull(Db.S(row, "credit_due_at"));
        Assert.Null(Db.S(row, "credit_settled_at"));

        Assert.Throws<InvalidOperationException>(() => Repo.CloseTab(tab, [new("cash", 10000)], 3));
        Assert.Throws<InvalidOperationException>(() => Repo.AddItem(tab, P(101), 1, false, false, 2));
        Assert.Throws<InvalidOperationException>(() => Repo.RemoveItem(tab, Repo.Items(tab)[0].Id));
        Assert.Equal(10000, Repo.Tab(tab)!.Balance);
        Assert.Equal(40000, Repo.PaidTotal(tab));

        var settled = Repo.OpenTab(1, "7", 2, false, null);
        Repo.AddItem(settled, P(103), 1, false, false, 2);
        Repo.CloseTab(settled, [new("cash", 2000)], 3);
        // Paid in full, so no credit due date is set.
        Assert.Null(Db.S(Repo.TabRow(settled)!, "credit_due_at"));
    }

    [Fact]
    public void Changes_to_a_tab_that_reached_the_hub_are_queued_for_it()
    {
        var tab = Repo.OpenTab(1, "8", 2, false, null);
        Repo.AddItem(tab, P(101), 1, false, false, 2);
        Repo.AddItem(tab, P(103), 1, false, false, 2);
        var cloudTab = Synced("tabs", tab, 700);
        var cloudLine = Synced("order_items", Repo.Items(tab)[0].Id, 701);

        // The line already has a cloud id, so removing it must queue a deletion that carries 701.
        // Closing the tab queues an update for 700.
        Repo.RemoveItem(tab, Repo.Items(tab)[0].Id);
        Repo.CloseTab(tab, [new("cash", 2000)], 2);

        Assert.Equal(cloudLine, Queued(@"SELECT d.cloud_order_item_id FROM order_item_deletions d JOIN sync_state s
            ON s.local_table = 'order_item_deletions' AND s.local_id = d.id AND s.status = 'pending'"));
        Assert.Equal(cloudTab, Queued(@"SELECT u.cloud_tab_id FROM tab_updates u JOIN sync_state s
            ON s.local_table = 'tab_updates' AND s.local_id = u.id AND s.status = 'pending' WHERE u.status = 'closed'"));
    }

    [Fact]
    public void Customers_are_added_and_found_by_name_or_phone()
    {
        Repo.AddCustomer(1, " Mary Akello ", "0772 555 010");
        Repo.AddCustomer(1, "John", null);

        // The search is case-insensitive on part of the name, and the name was trimmed when added.
        Assert.Equal("Mary Akello · 0772 555 010", Assert.Single(Repo.SearchCustomers("akel")).Label);
        Assert.Equal("Mary Akello", Assert.Single(Repo.SearchCustomers("555")).Name);
        // An empty query returns every customer.
        Assert.Equal(2, Repo.SearchCustomers("").Count);
        Assert.Equal((2, 0), Repo.SyncBacklog());
    }

    [Fact]
    public void A_tab_carries_its_waiter_and_washer_tags()
    {
        var tab = Repo.OpenTab(1, "3", 2, false, null);
        Repo.SetTaggedWaiter(tab, 1);
        Repo.SetTaggedWasher(tab, 2);
        Assert.Equal((1L, 2L), (Repo.TaggedWaiter(tab), Repo.TaggedWasher(tab)));

        Repo.SetTaggedWaiter(tab, null);
        Assert.Null(Repo.TaggedWaiter(tab));
        Assert.Equal(2, Repo.TaggedWasher(tab));
    }

    [Fact]
    public void The_local_sales_report_sums_the_business_day_by_mode_and_by_user()
    {
        var peter = Repo.OpenTab(1, "1", 2, false, null);
        Repo.AddItem(peter, P(101), 4, false, false, 2);
        Repo.CloseTab(peter, [new("cash", 15000), new("momo", 5000)], 2);
        var ann = Repo.OpenTab(1, "2", 3, false, null);
        Repo.AddItem(ann, P(104), 1, false, false, 3);
        Repo.CloseTab(ann, [new("cash", 15000)], 3);
        var open = Repo.OpenTab(1, "3", 2, false, null);
        Repo.AddItem(open, P(101), 1, false, false, 2);

        var day = Repo.LocalSalesFor(Repo.BusinessToday(), null);
        // The closed tabs are 20,000 + 15,000 = 35,000, with cash 15,000 + 15,000. The open tab's
        // 5,000 is kept apart.
        Assert.Equal((35000.0, 30000.0, 2, 35000.0, 1, 5000.0), (day.Total, day.Cash, day.ClosedTabs, day.ClosedTotal, day.OpenTabs, day.OpenTotal));
        Assert.Equal(("Cash", 2, 30000.0), day.ByMode[0]);
        // The open tab's Pilsner is not counted, so the figure is 4, not 5.
        Assert.Equal(("Pilsner 500ml", 4.0, 20000.0), day.TopItems[0]);

        var his = Repo.LocalSalesFor(Repo.BusinessToday(), 2);
        Assert.Equal((20000.0, 15000.0, 1, 1), (his.Total, his.Cash, his.ClosedTabs, his.OpenTabs));
    }

    [Fact]
    public void The_business_day_runs_from_the_tenant_cutoff()
    {
        // The seeded cutoff falls after 02:00 and by 06:00, so 2 am still belongs to the day
        // before.
        Assert.Equal("2026-03-09", Repo.BusinessDay(new DateTime(2026, 3, 10, 2, 0, 0)));
        Assert.Equal("2026-03-10", Repo.BusinessDay(new DateTime(2026, 3, 10, 6, 0, 0)));

        using (var c = Db.Open())
            Db.Exec(c, @"UPDATE tenants SET day_cutoff = '04:30:00';
                INSERT INTO tabs (tenant_id, status, opened_at, closed_at, total_amount) VALUES (1, 'closed', '2026-03-10 04:00:00', '2026-03-10 05:00:00', 7000)");
        // With a cutoff at 04:30, a tab opened at 04:00 and closed at 05:00 counts on 10 Mar and
        // not on 9 Mar.
        Assert.Equal("2026-03-10", Repo.BusinessDay(new DateTime(2026, 3, 10, 5, 0, 0)));
        Assert.Equal(1, Repo.LocalSalesFor("2026-03-10", null).ClosedTabs);
        Assert.Equal(0, Repo.LocalSalesFor("2026-03-09", null).ClosedTabs);
    }
}
