// The till's part, end to end through the library's own calls. Start the hub stand-in first:
//   dotnet run --project stubs/Hub -- --urls http://127.0.0.1:5080
//   dotnet run --project examples/Till -- http://127.0.0.1:5080 [data folder]
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Licensing;
using Obremex.Core.Logic;
using Obremex.Core.Printing;
using Obremex.Core.Sync;
using Obremex.Core.Text;

var hub = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
AppPaths.Folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "obremex-till-" + Guid.NewGuid().ToString("N")[..8]);
Console.WriteLine("Data folder: " + AppPaths.Folder);

// 1. The local database, pairing with the seed's business, the settings and the download.
Db.Init();
var (paired, secret, error) = await SyncService.PairAsync(hub, "sunset", "482913");
if (!paired) { Console.WriteLine("Pairing failed: " + error); return 1; }
var settings = AppSettings.Current;
(settings.CloudUrl, settings.TenantSlug, settings.Secret, settings.SetupComplete) = (hub, "sunset", secret, true);
settings.Save();
Console.WriteLine("Download: " + await SyncService.RunAsync(includeReference: true));
var tenant = Repo.Tenant()!;

// 2. A waiter signs in by PIN.
var waiter = Repo.Users().First(u => u.Username == "peter");
foreach (var pin in new[] { "0000", "1111" })
    Console.WriteLine($"PIN {pin} for {waiter.Name}: " + (Auth.SignIn(waiter, pin) ? "signed in" : "refused"));

// 3. The licence, and no new tab while it blocks sales.
var licence = LicenseService.Status();
Console.WriteLine("Licence: " + (licence.State == LicenseCore.State.None ? "none held" : LicenseService.Describe(licence) ?? licence.State.ToString()));
if (LicenseService.BlocksSales) { Console.WriteLine("New sales are paused: no tab is opened."); return 0; }

// 4. A tab for table 4: a product by its barcode, a bucket and an exchange, and the bill.
var tab = Repo.OpenTab(tenant.Id, "4", waiter.Id, false, null);
Repo.AddItem(tab, Repo.ProductByBarcode("6001234500017")!, 2, false, false, waiter.Id);
Repo.AddItem(tab, Repo.Products().First(p => p.IsBucketEligible), 1, true, false, waiter.Id);
Repo.AddItem(tab, Repo.Products().First(p => p.IsRefillable), 2, false, true, waiter.Id);
Print(Receipts.Tab(tab, 32));

// 5. Closed with a split payment that leaves a quarter on credit, the receipt, then a sync.
var total = Repo.Tab(tab)!.Total;
Repo.CloseTab(tab, [new("cash", Math.Round(total / 2)), new("momo", Math.Round(total / 4), "MM-1001")], waiter.Id);
Print(Receipts.Tab(tab, 32, kickDrawer: true));
Console.WriteLine("Sync: " + await SyncService.RunAsync());
var (pending, failed) = Repo.SyncBacklog();
Console.WriteLine($"Backlog: {pending} pending, {failed} failed");

// 6. The local sales report for the business day.
var day = Repo.BusinessToday();
var sales = Repo.LocalSalesFor(day, null);
Console.WriteLine($"Sales for {day}: {Money.Format(sales.Total)} taken, {sales.ClosedTabs} tab(s) closed for {Money.Format(sales.ClosedTotal)}, {sales.OpenTabs} open");
foreach (var (label, count, amount) in sales.ByMode) Console.WriteLine($"  {label}: {Money.Format(amount)} ({count})");
foreach (var (name, qty, amount) in sales.TopItems) Console.WriteLine($"  {Money.Qty(qty)} x {name}: {Money.Format(amount)}");
return 0;

static void Print(byte[] slip)
{
    var lines = SlipPreview.Read(slip, 32, out var kicksDrawer);
    foreach (var line in lines)
        Console.WriteLine(line.IsCut ? "---------- cut ----------" : "| " + line.Text);
    if (kicksDrawer) Console.WriteLine("(the cash drawer opens)");
}
