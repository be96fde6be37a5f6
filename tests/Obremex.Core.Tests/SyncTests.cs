/*
 * Runs the till's SyncService against a HubData server on a loopback port, one fresh hub per test.
 * Each test pairs and downloads first, then works on the local Repo and checks both sides: what
 * reached the hub's in-memory rows and what came back into the local database. OtherTill posts to
 * the hub directly to act as a second till, so merging and refusals can be tested.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Obremex.Core.Data;
using Obremex.Core.Licensing;
using Obremex.Core.Sync;
using Obremex.Hub;

namespace Obremex.Core.Tests;

/// <summary>The till's sync against the hub stand-in, started on a free loopback port for each test.</summary>
public class SyncTests : TillTest, IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own hub with only the seed
    /// rows.
    /// </summary>
    private readonly HubData _hub = HubData.FromSeed();
    private WebApplication _app = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port; the address actually bound is read from Urls
        // once the server has started.
        _app = HubServer.Build(["--urls", "http://127.0.0.1:0"], _hub);
        await _app.StartAsync();
        _url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>What the till does on set-up: pair, save the settings, download the business.</summary>
    private async Task PairAndDownload()
    {
        // Pairing hands back the business secret, which every later request carries in its query
        // string.
        var (ok, secret, _) = await SyncService.PairAsync(_url, "sunset", "482913");
        Assert.True(ok);
        var s = AppSettings.Current;
        (s.CloudUrl, s.TenantSlug, s.Secret, s.SetupComplete) = (_url, "sunset", secret, true);
        s.Save();
        // The reference download has to finish before the tests look up products or users by id.
        Assert.Equal("Up to date.", await SyncService.RunAsync(includeReference: true));
    }

    /// <summary>Another till's request, posted to the hub directly.</summary>
    private async Task<JsonNode> OtherTill(string endpoint, object body)
    {
        using var http = new HttpClient();
        // Uses the secret this till was given, which works because the hub hands the same secret
        // to every till that pairs.
        var resp = await http.PostAsJsonAsync($"{_url}/{endpoint}?biz=sunset&secret={AppSettings.Current.Secret}", body);
        var answer = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
        Assert.True((bool)answer["ok"]!);
        return answer;
    }

    /// <summary>
    /// Goes through text so ids and amounts parse whether the hub holds them as JSON numbers or as
    /// strings.
    /// </summary>
    private static long N(JsonNode? n) => long.Parse(n!.ToString());

    /// <summary>
    /// Finds the hub's id for a tab by its table number, since the hub numbers rows itself from
    /// 1001 on.
    /// </summary>
    private long HubTab(string table) => N(_hub.Rows["tabs"].Single(t => t["table_number"]?.ToString() == table)["id"]);

    [Fact]
    public async Task Pairing_gives_the_business_secret_for_the_right_code_only()
    {
        // Before any pairing there is no hub address, so the run stops at once.
        Assert.Equal("Not set up yet.", await SyncService.RunAsync());
        await PairAndDownload();
        // A second till pairs; the first still syncs with the secret it was given.
        Assert.Equal((true, AppSettings.Current.Secret, null), await SyncService.PairAsync(_url, "sunset", "482913"));
        Repo.OpenTab(1, "3", 2, false, null);
        Assert.Equal("Sent 1 change.", await SyncService.RunAsync());
        Assert.Equal((false, null, "Wrong business or pairing code."), await SyncService.PairAsync(_url, "sunset", "000000"));
        // Port 1 has nothing listening, so the request fails and the error begins with the
        // couldn't-reach message.
        Assert.StartsWith("Couldn't reach the server", (await SyncService.PairAsync("http://127.0.0.1:1", "sunset", "482913")).error);
    }

    [Fact]
    public async Task The_business_staff_products_customers_and_tags_come_down()
    {
        await PairAndDownload();

        var t = Repo.Tenant()!;
        Assert.Equal(("Sunset Bar & Grill", "UGX", "Merchant 123456 - Sunset Bar"), (t.Name, t.Currency, t.MomoDetails));
        Assert.Equal(["Ann", "Grace", "Peter"], Repo.Users().Select(u => u.Name));
        // User 4 comes down inactive but is still stored, so the lookup by id finds it.
        Assert.False(Repo.User(4)!.IsActive);
        Assert.True(Logic.Auth.SignIn(Repo.User(2)!, "1111"));
        Assert.Equal(["Chicken and chips", "Lager 500ml", "Pilsner 500ml", "Soda 300ml"], Repo.Products().Select(p => p.Name));
        Assert.Equal((5000.0, 3500.0), (Repo.Product(101)!.Price, Repo.Product(101)!.CostPrice!.Value));
        // The barcode is found despite the spaces around it.
        Assert.Equal(101, Repo.ProductByBarcode(" 6001234500017 ")!.Id);
        Assert.Equal((1500.0, 20000.0), (Repo.Product(103)!.RefillPrice!.Value, Repo.Product(102)!.BucketPrice!.Value));
        // The inactive product is among the managed products, last in the list.
        Assert.Equal(("Old house wine", false), (Repo.ManagedProducts()[^1].Name, Repo.ManagedProducts()[^1].IsActive));
        Assert.Equal(["Joy", "Moses"], Repo.TabWaiters().Select(w => w.Name));
        Assert.Equal("Rose", Assert.Single(Repo.TabWashers()).Name);
        Assert.Equal("0772 000 111", Assert.Single(Repo.SearchCustomers("Mary")).Phone);
    }

    [Fact]
    public async Task A_sync_sends_parents_first_with_the_hubs_ids_as_foreign_keys()
    {
        await PairAndDownload();
        var tab = Repo.OpenTab(1, null, 2, true, Repo.AddCustomer(1, "Tom", "0700 555 001"));
        Repo.AddItem(tab, P(104), 1, false, false, 2);
        Repo.CloseTab(tab, [new("cash", 10000), new("momo", 6000, "TX1")], 2);

        // Five changes go out: the customer, the tab, the item and the two payments.
        Assert.Equal("Sent 5 changes.", await SyncService.RunAsync());

        var customer = _hub.Rows["customers"].Single(c => c["name"]?.ToString() == "Tom");
        var hubTab = Assert.Single(_hub.Rows["tabs"]);
        // The tab's customer_id is the hub's id for Tom, not the till's own, and it arrives closed
        // with a total of 16,000.
        Assert.Equal((N(customer["id"]), "closed", 16000L), (N(hubTab["customer_id"]), hubTab["status"]!.ToString(), N(hubTab["total_amount"])));
        var line = Assert.Single(_hub.Rows["order_items"]);
        Assert.Equal((N(hubTab["id"]), 2L), (N(line["tab_id"]), N(line["performed_by"])));
        Assert.All(_hub.Rows["payments"], p => Assert.Equal(N(hubTab["id"]), N(p["tab_id"])));
        Assert.Equal((0, 0), Repo.SyncBacklog());
        // Nothing is sent twice: once every row is synced, a second run has nothing to send.
        Assert.Equal("Up to date.", await SyncService.RunAsync());
    }

    [Fact]
    public async Task A_removed_line_and_a_closed_tab_reach_the_hub()
    {
        await PairAndDownload();
        var tab = Repo.OpenTab(1, "7", 2, false, null);
        Repo.AddItem(tab, P(101), 1, false, false, 2);
        Repo.AddItem(tab, P(103), 2, false, false, 2);
        await SyncService.RunAsync();
        // Both lines must be synced before the removal, so the removal is sent to the hub as a
        // deletion.
        Assert.All(Repo.Items(tab), i => Assert.True(i.Synced));

        Repo.RemoveItem(tab, Repo.Items(tab)[0].Id);
        Repo.CloseTab(tab, [new("cash", 1000)], 2);
        // Three changes follow the first sync's rows: the removal, the payment and the tab's
        // closing.
        Assert.Equal("Sent 3 changes.", await SyncService.RunAsync());

        Assert.Equal(103, N(Assert.Single(_hub.Rows["order_items"])["product_id"]));
        var hubTab = Assert.Single(_hub.Rows["tabs"]);
        Assert.Equal("closed", hubTab["status"]!.ToString());
        // The closing carries credit_due_at to the hub along with the closed status.
        Assert.NotNull(hubTab["credit_due_at"]);
    }

    [Fact]
    public async Task What_other_tills_do_on_the_hub_is_merged_here()
    {
        await PairAndDownload();
        var first = Repo.OpenTab(1, "1", 2, false, null);
        var second = Repo.OpenTab(1, "2", 2, false, null);
        await SyncService.RunAsync();

        // The local_ref is one this till never uses, so the hub stores this row as new.
        await OtherTill("hub_import.php", new { table = "order_items", local_ref = "other:order_items:1", tab_id = HubTab("1"), product_id = 101,
            product_name_snapshot = "Pilsner 500ml", qty = 2, unit_price_snapshot = 5000, line_total = 10000, idempotency_key = "other-1" });
        await OtherTill("hub_import.php", new { table = "tabs", local_ref = "other:tabs:1", status = "open", table_number = "9", waiter_id = 3,
            opened_at = Clock.Now(), receipt_token = "other-tab-1" });
        await OtherTill("hub_tab_update.php", new { tab_id = HubTab("2"), status = "closed", closed_at = Clock.Now() });
        // This run pulls the hub's open tabs, bringing in the new line and table 9 and dropping
        // tab 2, which is no longer open there.
        await SyncService.RunAsync();

        var line = Assert.Single(Repo.Items(first));
        Assert.Equal(("Pilsner 500ml", 2.0, true), (line.Name, line.Qty, line.Synced));
        Assert.Equal(10000, Repo.Tab(first)!.Total);
        Assert.Equal(["Table 1", "Table 9"], Repo.OpenTabs().Select(t => t.Title));
        Assert.Null(Repo.Tab(second));
        // Rows merged from the hub count as synced and are not sent back.
        Assert.Equal((0, 0), Repo.SyncBacklog());
    }

    [Fact]
    public async Task A_row_the_hub_refuses_shows_in_the_backlog()
    {
        await PairAndDownload();
        var tab = Repo.OpenTab(1, "4", 2, false, null);
        Repo.AddItem(tab, P(101), 1, false, false, 2);
        await SyncService.RunAsync();
        // The hub loses the line before the till's removal reaches it.
        await OtherTill("hub_order_item_delete.php", new { order_item_id = N(Assert.Single(_hub.Rows["order_items"])["id"]) });

        Repo.RemoveItem(tab, Repo.Items(tab)[0].Id);
        // A row the hub refuses does not fail the run: the status still reads up to date.
        Assert.Equal("Up to date.", await SyncService.RunAsync());

        // The refused deletion counts as failed, not pending, and keeps the hub's own error.
        Assert.Equal((0, 1), Repo.SyncBacklog());
        var (table, _, error) = Assert.Single(Repo.FailedRows());
        Assert.Equal(("order_item_deletions", "Unknown order item."), (table, error));
    }

    [Fact]
    public async Task The_hub_issues_no_licence()
    {
        await PairAndDownload();
        Assert.Equal("This hub issues no licence.", await SyncService.RefreshLicenseAsync());
        Assert.Equal(LicenseCore.State.None, LicenseService.Status().State);
    }

    [Fact]
    public async Task A_sales_report_comes_from_the_hub()
    {
        await PairAndDownload();
        var tab = Repo.OpenTab(1, "3", 3, false, null);
        Repo.AddItem(tab, P(101), 3, false, false, 3);
        Repo.CloseTab(tab, [new("cash", 10000), new("airtel", 5000)], 3);
        await SyncService.RunAsync();
        // Clock.Now begins with yyyy-MM-dd, the form the hub compares dates in.
        var today = Clock.Now()[..10];

        var (data, error) = await SyncService.ReportAsync("sales", today, today, performedBy: 3);
        Assert.Null(error);
        var report = data!.Value;
        // Three Pilsners at 5,000 close one tab; the payments add to 15,000, of which 10,000 is
        // cash.
        Assert.Equal((1, 15000.0, 10000.0), (report.GetProperty("tabs_closed").GetInt32(), report.GetProperty("payments_total").GetDouble(),
            report.GetProperty("by_mode").GetProperty("cash").GetDouble()));
        // The same day asked for user 2 gives no closed tabs, since user 3 recorded this one.
        Assert.Equal(0, (await SyncService.ReportAsync("sales", today, today, performedBy: 2)).data!.Value.GetProperty("tabs_closed").GetInt32());
        Assert.Equal((null, "Unknown report."), await SyncService.ReportAsync("weather"));
    }

    [Fact]
    public async Task A_product_saved_to_the_hub_is_stored_here_at_once()
    {
        await PairAndDownload();

        // Product id 0 asks the hub for a new product; it comes back with the hub's id and is
        // stored here at once.
        Assert.Null(await SyncService.SaveProductAsync(0, 1, "Tonic water", "drink", "Soft drinks", "bottle", 2500, null, true, true, "600555"));
        Assert.Null(await SyncService.SaveProductAsync(101, 1, "Pilsner 500ml", "drink", "Beer", "bottle", 5500, 3600, true, true, null));

        var tonic = Repo.ProductByBarcode("600555")!;
        Assert.Equal(("Tonic water", 2500.0, null), (tonic.Name, tonic.Price, tonic.CostPrice));
        // Sending a null barcode clears the old one, and the new price is here without a sync.
        Assert.Equal((5500.0, null), (Repo.Product(101)!.Price, Repo.Product(101)!.Barcode));
        // A blank name is refused, and the hub's message is what the call returns.
        Assert.Equal("A product needs a name.", await SyncService.SaveProductAsync(0, 1, " ", "drink", null, "bottle", 1, null, false, true, null));
    }

    [Fact]
    public async Task Stock_counts_and_deliveries_go_to_the_hub()
    {
        await PairAndDownload();
        var today = Clock.Now()[..10];

        Assert.Null(await SyncService.SaveStockCountAsync(101, today, 24, null, 1));
        Assert.Null(await SyncService.ReceiveStockAsync(101, today, 3, 1.005, "crate", 1));
        // Counts and deliveries for a product the hub doesn't hold are both refused with its
        // error.
        Assert.Equal("Unknown product.", await SyncService.SaveStockCountAsync(999, today, 1, null, 1));
        Assert.Equal("Unknown product.", await SyncService.ReceiveStockAsync(999, today, 1, null, null, 1));

        Assert.Equal(24, N(Assert.Single(_hub.StockCounts)["qty_counted"]));
        // A delivery of 3 at 1.005 arrives with a total_cost of 3.02, two decimal places.
        Assert.Equal(3.02, Assert.Single(_hub.Rows["daily_stock"])["total_cost"]!.GetValue<double>());
    }

    [Fact]
    public async Task The_background_loop_sends_pending_rows_and_a_nudge_sends_at_once()
    {
        await PairAndDownload();
        Task NextRun()
        {
            // Continuations run asynchronously, so the awaiting test does not resume on the sync
            // loop's own thread.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler unhooks itself, so only the first status change after it is hooked ends
            // the wait.
            void Ran() { SyncService.StatusChanged -= Ran; done.TrySetResult(); }
            SyncService.StatusChanged += Ran;
            // The timeout fails the test rather than leaving it hanging if no run happens.
            return done.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }

        Repo.AddCustomer(1, "Bea", null);
        // The handler is hooked before the loop starts or the nudge is given, so a run that
        // finishes at once is not missed.
        var run = NextRun();
        SyncService.StartBackground();
        await run;
        Repo.AddCustomer(1, "Kato", null);
        run = NextRun();
        SyncService.Nudge();
        await run;
        // The loop is stopped before the asserts, so no later run touches the hub rows while they
        // are read.
        SyncService.StopBackground();

        Assert.Equal((0, 0), Repo.SyncBacklog());
        // The seed's customer stays first, and the two new ones follow in the order they were
        // sent.
        Assert.Equal(["Mary N.", "Bea", "Kato"], _hub.Rows["customers"].Select(c => c["name"]!.ToString()));
    }
}
