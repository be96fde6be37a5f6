/*
 * Reads and writes the local SQLite store behind a point-of-sale: tenant settings, users,
 * products, customers, tabs with their items and payments, staff tags, a daily sales summary and
 * sync status. Each method opens its own connection, and writes take Db.WriteLock so they run one
 * at a time. Most writes then record the touched row in sync_state through MarkPending, and a
 * separate sync step uploads it later. A tab moves through OpenTab, then AddItem and RemoveItem,
 * which rewrite totals through RecalcTabTotals, then CloseTab. A row that already has a cloud copy
 * is not edited for the cloud directly; a deletion or tab_updates row is queued instead.
 */
using Microsoft.Data.Sqlite;
using Obremex.Core.Logic;
using Obremex.Core.Text;

namespace Obremex.Core.Data;

// The single entry point for loading views and mutating them. Nothing here talks to the cloud:
// every mutation is queued in sync_state and the sync engine decides when it goes up.

public static class Repo
{
    // -- Tenant ---------------------------------------------------------------------------------

    public static Tenant? Tenant()
    {
        using var cn = Db.Open();
        // Only the first tenants row is read. When the currency or country column is NULL, the
        // code falls back to UGX and UG.
        var r = Db.Row(cn, "SELECT * FROM tenants LIMIT 1");
        if (r is null) return null;
        return new Tenant(Db.L(r, "id"), Db.S(r, "name") ?? "", Db.S(r, "slug") ?? "",
            Db.S(r, "currency_code") ?? "UGX", Db.S(r, "country_code") ?? "UG",
            Db.S(r, "tagline"), Db.S(r, "address"), Db.S(r, "phone"),
            Db.B(r, "has_shop"), Db.B(r, "has_bar"), Db.B(r, "has_kitchen"),
            Db.B(r, "remove_needs_approval"), Db.B(r, "tab_product_search"),
            Db.B(r, "cash_advance_on"), (int)Db.L(r, "ask_qty_price"),
            Db.S(r, "momo_details"), Db.S(r, "airtel_details"));
    }

    // -- Users ----------------------------------------------------------------------------------

    public static List<User> Users(bool activeOnly = true)
    {
        using var cn = Db.Open();
        // The is_active filter is added only when activeOnly is set. Either way the rows are
        // sorted by name.
        return Db.Rows(cn, "SELECT * FROM users" + (activeOnly ? " WHERE is_active = 1" : "") + " ORDER BY name")
            .Select(ToUser).ToList();
    }

    public static User? User(long id)
    {
        using var cn = Db.Open();
        // There is no is_active filter here, so a lookup by id also finds a deactivated user.
        var r = Db.Row(cn, "SELECT * FROM users WHERE id = $id", ("$id", id));
        return r is null ? null : ToUser(r);
    }

    /// <summary>
    /// NULL name, username, password_hash and role become empty strings, while a NULL pin_hash
    /// stays null.
    /// </summary>
    private static User ToUser(Dictionary<string, object?> r) => new(
        Db.L(r, "id"), Db.L(r, "tenant_id"), Db.S(r, "name") ?? "", Db.S(r, "username") ?? "",
        Db.S(r, "password_hash") ?? "", Db.S(r, "pin_hash"), Db.S(r, "role") ?? "", Db.B(r, "is_active"));

    // -- Products -------------------------------------------------------------------------------

    public static List<Product> Products()
    {
        using var cn = Db.Open();
        // Inactive products and ingredient rows are hidden from this list. Product(id) below
        // applies neither filter, so an id lookup still resolves them.
        return Db.Rows(cn, "SELECT * FROM products WHERE is_active = 1 AND is_ingredient = 0 ORDER BY name")
            .Select(ToProduct).ToList();
    }

    public static Product? Product(long id)
    {
        using var cn = Db.Open();
        var r = Db.Row(cn, "SELECT * FROM products WHERE id = $id", ("$id", id));
        return r is null ? null : ToProduct(r);
    }

    /// <summary>Looks up an active product by its barcode - how the scanner adds items.</summary>
    public static Product? ProductByBarcode(string code)
    {
        using var cn = Db.Open();
        // The code is trimmed so that stray whitespace from the scanner still matches. Only active
        // products are found.
        var r = Db.Row(cn, "SELECT * FROM products WHERE is_active = 1 AND barcode = $b",
            ("$b", code.Trim()));
        return r is null ? null : ToProduct(r);
    }

    /// <summary>
    /// bucket_size is read as a nullable long and cast to int only when present. A NULL column
    /// stays null rather than becoming 0.
    /// </summary>
    private static Product ToProduct(Dictionary<string, object?> r) => new(
        Db.L(r, "id"), Db.S(r, "name") ?? "", Db.S(r, "type") ?? "", Db.S(r, "category"),
        Db.D(r, "price"), Db.DN(r, "cost_price"),
        Db.D(r, "packaging_cost"), Db.B(r, "is_bucket_eligible"),
        Db.LN(r, "bucket_size") is { } bs ? (int)bs : null, Db.DN(r, "bucket_price"),
        Db.B(r, "is_refillable"), Db.DN(r, "refill_price"),
        Db.S(r, "barcode"), Db.S(r, "base_unit"));

    // -- Customers --------------------------------------------------------------------------------

    /// <summary>
    /// Finds customers whose name OR phone match - the takeaway tag's live lookup. Matching
    /// either means typing a number surfaces the person, not just the first one you typed.
    /// </summary>
    public static List<Customer> SearchCustomers(string q, int limit = 30)
    {
        using var cn = Db.Open();
        // The term is wrapped in % on both sides, so "077" matches any name or phone that contains
        // it. An empty query becomes "%%", which matches every row up to the limit.
        var term = "%" + q.Trim() + "%";
        return Db.Rows(cn,
            "SELECT id, name, phone FROM customers WHERE name LIKE $q OR phone LIKE $q ORDER BY name LIMIT " + limit,
            ("$q", term))
            .Select(r => new Customer(Db.L(r, "id"), Db.S(r, "name"), Db.S(r, "phone")))
            .ToList();
    }

    /// <summary>
    /// Adds a tagged customer offline; the row is queued for the cloud on the next sync.
    /// </summary>
    public static long AddCustomer(long tenantId, string name, string? phone)
    {
        // The insert and its sync_state entry run one after the other on the same connection
        // inside the write lock. A blank or whitespace phone is stored as NULL, and the name is
        // trimmed.
        lock (Db.WriteLock)
        using (var cn = Db.Open())
        {
            var id = Db.Insert(cn,
                "INSERT INTO customers (tenant_id, name, phone, created_at) VALUES ($t, $n, $p, $at)",
                ("$t", tenantId), ("$n", name.Trim()), ("$p", string.IsNullOrWhiteSpace(phone) ? null : phone.Trim()),
                ("$at", Clock.Now()));
            // The new customer row is queued as pending. It is not uploaded here.
            MarkPending(cn, "customers", id);
            return id;
        }
    }

    // -- Tabs -----------------------------------------------------------------------------------

    const string TabSelect = @"SELECT t.id, t.table_number, t.waiter_id, u.name AS waiter_name, c.name AS customer_name, t.opened_at,
        t.total_amount, t.is_takeaway, t.status, t.closed_at, t.bill_printed_at, t.source,
        (SELECT COALESCE(SUM(amount), 0) FROM payments p WHERE p.tab_id = t.id) AS paid,
        (SELECT COUNT(*) FROM order_items oi WHERE oi.tab_id = t.id) AS items
        FROM tabs t LEFT JOIN users u ON u.id = t.waiter_id LEFT JOIN customers c ON c.id = t.customer_id";

    /// <summary>
    /// paid and items come from the correlated subqueries in TabSelect, so they reflect the
    /// payments and order_items rows as they stand now. The bill counts as printed whenever
    /// bill_printed_at is non-null. A NULL status defaults to "open" and a NULL source defaults to
    /// "staff".
    /// </summary>
    private static TabSummary ToTab(Dictionary<string, object?> r) => new(
        Db.L(r, "id"), Db.S(r, "table_number"), Db.S(r, "waiter_name"), Db.LN(r, "waiter_id"),
        Db.S(r, "customer_name"),
        Db.S(r, "opened_at") ?? "", Db.D(r, "total_amount"), Db.D(r, "paid"), (int)Db.L(r, "items"),
        Db.B(r, "is_takeaway"), Db.S(r, "status") ?? "open", Db.S(r, "closed_at"), Db.S(r, "bill_printed_at") is not null, Db.S(r, "source") ?? "staff");

    /// <summary>Open tabs, optionally scoped to one waiter (the "my tabs" view a waiter sees).</summary>
    public static List<TabSummary> OpenTabs(long? waiterId = null)
    {
        using var cn = Db.Open();
        // The $w parameter is always passed, but it is only referenced when waiterId is given.
        // Tabs are ordered oldest-opened first.
        return Db.Rows(cn, TabSelect + " WHERE t.status = 'open'" + (waiterId is null ? "" : " AND t.waiter_id = $w") + " ORDER BY t.opened_at",
            ("$w", waiterId)).Select(ToTab).ToList();
    }

    /// <summary>Closed tabs from a business day onwards (the void-tabs window). Never deleted.</summary>
    public static List<TabSummary> ClosedTabs(string fromDate, int limit = 200)
    {
        using var cn = Db.Open();
        // closed_at is compared to fromDate as text. A "yyyy-MM-dd" value sorts before any
        // timestamp that begins with that date, so the window starts at the start of that date.
        // Newest closures come first, capped by limit.
        return Db.Rows(cn, TabSelect + " WHERE t.status = 'closed' AND t.closed_at >= $from ORDER BY t.closed_at DESC LIMIT " + limit,
            ("$from", fromDate)).Select(ToTab).ToList();
    }

    public static TabSummary? Tab(long tabId)
    {
        using var cn = Db.Open();
        // No status filter is applied, so open and closed tabs alike are returned.
        var r = Db.Row(cn, TabSelect + " WHERE t.id = $id", ("$id", tabId));
        return r is null ? null : ToTab(r);
    }

    public static List<TabItem> Items(long tabId)
    {
        using var cn = Db.Open();
        // synced is 1 only when the item's sync_state row has status 'synced'. It is NULL for
        // pending, failed or untracked lines, so the flag reads false for them.
        return Db.Rows(cn, @"SELECT oi.*, (SELECT 1 FROM sync_state s WHERE s.local_table = 'order_items' AND s.local_id = oi.id AND s.status = 'synced') AS synced
                            FROM order_items oi WHERE oi.tab_id = $t ORDER BY oi.id", ("$t", tabId))
            .Select(r => new TabItem(
                Db.L(r, "id"), Db.L(r, "product_id"), Db.S(r, "product_name_snapshot") ?? "",
                Db.D(r, "qty"), Db.D(r, "unit_price_snapshot"), Db.D(r, "line_total"),
                Db.B(r, "is_bucket"), Db.LN(r, "bucket_size_snapshot") is { } bs ? (int)bs : null,
                Db.B(r, "is_exchange"), Db.S(r, "created_at") ?? "",
                Db.LN(r, "synced") == 1))
            .ToList();
    }

    public static List<Payment> Payments(long tabId)
    {
        using var cn = Db.Open();
        // Payments come in insertion order, and a NULL mode reads as cash.
        return Db.Rows(cn, "SELECT * FROM payments WHERE tab_id = $t ORDER BY id", ("$t", tabId))
            .Select(r => new Payment(Db.L(r, "id"), Db.D(r, "amount"), Db.S(r, "mode") ?? "cash",
                Db.S(r, "reference"), Db.S(r, "paid_at") ?? ""))
            .ToList();
    }

    public static Dictionary<string, object?>? TabRow(long tabId)
    {
        using var cn = Db.Open();
        // Returns every tabs column as a raw dictionary, for callers that need fields TabSummary
        // does not carry.
        return Db.Row(cn, "SELECT * FROM tabs WHERE id = $id", ("$id", tabId));
    }

    // -- Drink-holder tags --------------------------------------------------------------------
    // The bartenders responsible for this tab's drinks.

    public static List<(long Id, string Name)> TabWaiters()
    {
        using var cn = Db.Open();
        // Drink-holder names come from their own tab_waiters table, not from users.
        return Db.Rows(cn, "SELECT id, name FROM tab_waiters ORDER BY name")
            .Select(r => (Db.L(r, "id"), Db.S(r, "name") ?? "")).ToList();
    }

    public static long? TaggedWaiter(long tabId)
    {
        using var cn = Db.Open();
        // Any value that is not a long, such as no row or a NULL column, yields null.
        var v = Db.Scalar(cn, "SELECT tagged_waiter_id FROM tabs WHERE id = $id", ("$id", tabId));
        return v is long w ? w : null;
    }

    public static void SetTaggedWaiter(long tabId, long? waiterId)
    {
        // This only sets the column: nothing is marked pending and no change is announced.
        // CloseTab copies the current tag into tab_updates when the tab already has a cloud copy.
        lock (Db.WriteLock)
        using (var cn = Db.Open())
            Db.Exec(cn, "UPDATE tabs SET tagged_waiter_id = $w WHERE id = $id", ("$w", waiterId), ("$id", tabId));
    }

    // -- Washer tags ------------------------------------------------------------------------------
    // The dishwashers responsible for the tab's glasses, parallel to tagged_waiter_id.

    public static List<(long Id, string Name)> TabWashers()
    {
        using var cn = Db.Open();
        // This reads the tab_washers table, which mirrors TabWaiters.
        return Db.Rows(cn, "SELECT id, name FROM tab_washers ORDER BY name")
            .Select(r => (Db.L(r, "id"), Db.S(r, "name") ?? "")).ToList();
    }

    public static long? TaggedWasher(long tabId)
    {
        using var cn = Db.Open();
        // This follows the same rule as TaggedWaiter: anything that is not a long means no washer
        // is tagged.
        var v = Db.Scalar(cn, "SELECT tagged_washer_id FROM tabs WHERE id = $id", ("$id", tabId));
        return v is long w ? w : null;
    }

    public static void SetTaggedWasher(long tabId, long? washerId)
    {
        // Like SetTaggedWaiter, this queues nothing and raises no change notification. The tag
        // travels to the cloud with CloseTab.
        lock (Db.WriteLock)
        using (var cn = Db.Open())
            Db.Exec(cn, "UPDATE tabs SET tagged_washer_id = $w WHERE id = $id", ("$w", washerId), ("$id", tabId));
    }

    public static long OpenTab(long tenantId, string? tableNumber, long waiterId, bool isTakeaway, long? customerId)
    {
        // The tab starts with status 'open' and source 'staff'. A blank table number is stored as
        // NULL, and the takeaway flag is stored as 1 or 0. The receipt token is a Guid in "N"
        // format, which is 32 hex digits with no dashes.
        lock (Db.WriteLock)
        using (var cn = Db.Open())
        {
            // receipt_token is minted at open and is unique per tab.
            var id = Db.Insert(cn,
                @"INSERT INTO tabs (tenant_id, source, customer_id, table_number, waiter_id, status, opened_at, is_takeaway, receipt_token)
                VALUES ($t, 'staff', $c, $tn, $w, 'open', $at, $tk, $tok)",
                ("$t", tenantId), ("$c", customerId),
                ("$tn", string.IsNullOrWhiteSpace(tableNumber) ? null : tableNumber!.Trim()),
                ("$w", waiterId), ("$at", Clock.Now()), ("$tk", isTakeaway ? 1 : 0), ("$tok", Guid.NewGuid().ToString("N")));
            // The new tab is queued for upload, logged, and announced so open views refresh.
            MarkPending(cn, "tabs", id);
            Log.Write($"opened tab {id}" + (string.IsNullOrWhiteSpace(tableNumber) ? "" : " table " + tableNumber));
            Db.NotifyChanged();
            return id;
        }
    }

    /// <summary>
    /// Adds a finished line. Pricing is decided ONCE, here, by Logic.Pricing.
    /// </summary>
    // agreedPrice: a manually set per-unit price that replaces the calculated rate. Applied only
    // when the line is a plain sale (not bucket, not exchange); bucket and exchange keep their own rates.
    public static void AddItem(long tabId, Product product, double qty, bool bucket, bool exchange, long addedBy, double? agreedPrice = null)
    {
        // The lock covers the status check, the insert and the total recalculation. Another write
        // through this lock cannot close the tab between the check and the insert.
        lock (Db.WriteLock)
        using (var cn = Db.Open())
        {
            var tab = Db.Row(cn, "SELECT tenant_id, is_takeaway, status FROM tabs WHERE id = $id", ("$id", tabId))
                ?? throw new InvalidOperationException("Tab not found.");
            if (Db.S(tab, "status") != "open")
                throw new InvalidOperationException("This tab is already closed.");

            // Pricing.Calculate decides the rate, line total, packaging, cost snapshot and bucket
            // details from the product and the tab's takeaway flag.
            var p = Pricing.Calculate(product, qty, bucket, exchange, Db.B(tab, "is_takeaway"));
            var unit = p.UnitPrice;
            var line = p.LineTotal;
            // The agreed price is used only when it is positive, the priced line is neither bucket
            // nor exchange, and it differs from the calculated rate by more than 0.004. For
            // example, a rate of 5000 with an agreed 5000.003 keeps 5000. An agreed 4500 at qty 2
            // with packaging 500 gives unit 4500 and line (4500 + 500) × 2 = 10000.
            if (agreedPrice is > 0 && !p.IsBucket && !p.IsExchange && Math.Abs(agreedPrice.Value - unit) > 0.004)
            {
                unit = Math.Round(agreedPrice.Value, 2);
                line = (unit + p.PackagingCost) * qty;
            }

            // Name, price, cost, bucket size and packaging are stored as snapshots, so later
            // product edits leave this line unchanged. Each line gets a fresh Guid as its
            // idempotency key, and kitchen_status starts at 'pending'.
            var id = Db.Insert(cn, @"INSERT INTO order_items (tenant_id, tab_id, idempotency_key, product_id, product_name_snapshot, qty, unit_price_snapshot,
                cost_price_snapshot, is_bucket, is_exchange, bucket_size_snapshot, packaging_cost_snapshot, line_total, kitchen_status, created_at, performed_by)
                VALUES ($t, $tab, $key, $p, $n, $q, $u, $cost, $b, $x, $bs, $pk, $lt, 'pending', $at, $by)",
                ("$t", Db.L(tab, "tenant_id")), ("$tab", tabId), ("$key", Guid.NewGuid().ToString()),
                ("$p", product.Id), ("$n", product.Name), ("$q", qty),
                ("$u", unit), ("$cost", p.CostPriceSnapshot), ("$b", p.IsBucket ? 1 : 0), ("$x", p.IsExchange ? 1 : 0),
                ("$bs", p.BucketSizeSnapshot), ("$pk", p.PackagingCost), ("$lt", line),
                ("$at", Clock.Now()), ("$by", addedBy));
            MarkPending(cn, "order_items", id);
            // The recalculation runs after the insert and on the same connection, so the tab's
            // totals include the new line.
            RecalcTabTotals(cn, tabId);
            Db.NotifyChanged();
        }
    }

    public static void RemoveItem(long tabId, long itemId)
    {
        // The cloud id must be read before the sync_state row for this item is deleted below, or
        // it would be lost.
        lock (Db.WriteLock)
        using (var cn = Db.Open())
        {
            // Already synced? Removing it offline needs a DELETE queued, or a quick add/remove
            // bounce leaves a ghost line in the cloud tab forever.
            var cloudId = Db.Scalar(cn,
                "SELECT cloud_id FROM sync_state WHERE local_table = 'order_items' AND local_id = $id AND status = 'synced'",
                ("$id", itemId)) as long?;
            var item = Db.Row(cn, "SELECT tenant_id, product_name_snapshot, qty FROM order_items WHERE id = $id AND tab_id = $t",
                ("$id", itemId), ("$t", tabId));
            // An item that is missing, or that belongs to a different tab, returns without any
            // change.
            if (item is null) return;
            // A closed tab's lines were settled at close: removing one would change its total afterwards.
            if (Db.Scalar(cn, "SELECT status FROM tabs WHERE id = $t", ("$t", tabId)) as string != "open")
                throw new InvalidOperationException("This tab is already closed.");

            // Once the status check has passed, the local line is deleted first.
            Db.Exec(cn, "DELETE FROM order_items WHERE id = $id", ("$id", itemId));
            // A pending insert never reached the cloud - drop its sync row.
            Db.Exec(cn, "DELETE FROM sync_state WHERE local_table = 'order_items' AND local_id = $id", ("$id", itemId));
            // Only a line that has a cloud id gets an order_item_deletions row. That row is itself
            // queued through MarkPending and carries the cloud id.
            if (cloudId is not null)
            {
                var del = Db.Insert(cn, "INSERT INTO order_item_deletions (tenant_id, cloud_order_item_id) VALUES ($t, $c)",
                    ("$t", Db.L(item, "tenant_id")), ("$c", cloudId.Value));
                MarkPending(cn, "order_item_deletions", del);
            }
            // Totals are recomputed after the delete, so the tab's total drops by the removed
            // line. The log uses the quantity and name read before the delete.
            RecalcTabTotals(cn, tabId);
            Log.Write($"removed {Money.Qty(Db.D(item, "qty"))} x {Db.S(item, "product_name_snapshot")} from tab {tabId}");
            Db.NotifyChanged();
        }
    }

    public static void MarkBillPrinted(long tabId)
    {
        // Each call overwrites the timestamp, so a reprint moves bill_printed_at forward. The
        // notification is sent after the connection closes and the lock is released.
        lock (Db.WriteLock)
            using (var cn = Db.Open()) { Db.Exec(cn, "UPDATE tabs SET bill_printed_at = $at WHERE id = $id", ("$at", Clock.Now()), ("$id", tabId)); }
        Db.NotifyChanged();
    }

    /// <summary>
    /// Takes the caller's open connection so it can run inside the caller's lock. If the tab row is
    /// missing, the method returns without updating anything.
    /// </summary>
    public static void RecalcTabTotals(SqliteConnection c, long tabId)
    {
        // Each row yields its line total and its packaging amount. For example, packaging 500 at
        // qty 2 gives (line_total, 1000).
        var rows = Db.Rows(c, "SELECT line_total, packaging_cost_snapshot, qty FROM order_items WHERE tab_id = $t",
            ("$t", tabId)).Select(r => (Db.D(r, "line_total"), Db.D(r, "packaging_cost_snapshot") * Db.D(r, "qty")));
        var tab = Db.Row(c, "SELECT rider_cost, discount_type, discount_value FROM tabs WHERE id = $t", ("$t", tabId));
        if (tab is null) return;
        // Pricing.Totals combines the rows with the tab's rider cost and discount. A NULL discount
        // value is treated as 0.
        var t = Pricing.Totals(rows, Db.D(tab, "rider_cost"), Db.S(tab, "discount_type"), Db.DN(tab, "discount_value") ?? 0);
        Db.Exec(c, "UPDATE tabs SET subtotal = $s, packaging_total = $p, discount_amount = $d, total_amount = $tot WHERE id = $t",
            ("$s", t.Subtotal), ("$p", t.PackagingTotal), ("$d", t.DiscountAmount), ("$tot", t.Total), ("$t", tabId));
    }

    /// <summary>
    /// Closes a tab: records the payment lines, marks it closed, and - the business's rule - the
    /// unpaid remainder, if any, becomes credit rather than being written off.
    /// </summary>
    public static void CloseTab(long tabId, IReadOnlyList<PaymentLine> lines, long userId)
    {
        // All payment inserts, the status change and the tab_updates row are committed together at
        // the Commit call. If an exception is thrown first, the transaction is disposed without a
        // commit and none of them persist.
        lock (Db.WriteLock)
        using (var cn = Db.Open())
        using (var tx = cn.BeginTransaction())
        {
            var tab = Db.Row(cn, "SELECT tenant_id, total_amount, status FROM tabs WHERE id = $id", ("$id", tabId))
                ?? throw new InvalidOperationException("Tab not found.");
            // A tab that is already closed is rejected before any payment is written.
            if (Db.S(tab, "status") != "open") throw new InvalidOperationException("This tab has already been closed.");

            var now = Clock.Now();
            // Earlier payments are summed before this close's lines are inserted, so they are not
            // counted twice in paidNow.
            var alreadyPaid = Convert.ToDouble(Db.Scalar(cn, "SELECT COALESCE(SUM(amount), 0) FROM payments WHERE tab_id = $t", ("$t", tabId)) ?? 0d);

            double paidNow = 0;
            // Lines with a zero or negative amount are skipped and recorded nowhere.
            foreach (var line in lines.Where(l => l.Amount > 0))
            {
                var pid = Db.Insert(cn, "INSERT INTO payments (tenant_id, tab_id, amount, mode, reference, paid_at, recorded_by) VALUES ($t, $tab, $a, $m, $r, $at, $u)",
                    ("$t", Db.L(tab, "tenant_id")), ("$tab", tabId), ("$a", line.Amount), ("$m", line.Mode),
                    ("$r", string.IsNullOrWhiteSpace(line.Reference) ? null : line.Reference.Trim()), ("$at", now), ("$u", userId));
                MarkPending(cn, "payments", pid);
                paidNow += line.Amount;
            }

            // For example, a total of 50000 with 10000 already paid and 30000 paid now leaves
            // 10000. Because that exceeds 0.01, credit_due_at is set to now and credit_settled_at
            // stays null. A remainder of 0.01 or less, or an overpayment, sets credit_settled_at
            // to now instead.
            var creditAmount = Math.Round(Db.D(tab, "total_amount") - alreadyPaid - paidNow, 2);
            var creditDueAt = creditAmount > 0.01 ? now : null;
            var creditSettledAt = creditAmount > 0.01 ? null : now;
            Db.Exec(cn, "UPDATE tabs SET status = 'closed', closed_at = $at, credit_due_at = $cd, credit_settled_at = $cs WHERE id = $id",
                ("$at", now), ("$cd", creditDueAt), ("$cs", creditSettledAt), ("$id", tabId));

            // Already synced? Queue the close for the cloud copy of the tab.
            var cloudId = Db.Scalar(cn, "SELECT cloud_id FROM sync_state WHERE local_table = 'tabs' AND local_id = $id AND status = 'synced'",
                ("$id", tabId)) as long?;
            // A tab without a synced cloud copy gets no tab_updates row here.
            if (cloudId is not null)
            {
                // Copied from the tab row so the discount and tagged staff travel with the close.
                var tr = Db.Row(cn, "SELECT discount_type, discount_value, discount_reason, discount_by, tagged_waiter_id, tagged_washer_id FROM tabs WHERE id = $id", ("$id", tabId));
                // The update carries status, close and credit times, the discount fields and both
                // staff tags, keyed by the cloud tab id.
                var updId = Db.Insert(cn, @"INSERT INTO tab_updates (tenant_id, cloud_tab_id, status, closed_at, credit_due_at, credit_settled_at, discount_type, discount_value, discount_reason, discount_by, tagged_waiter_id, tagged_washer_id)
                    VALUES ($t, $ct, 'closed', $at, $cd, $cs, $dt, $dv, $dr, $db, $tw, $tcw)",
                    ("$t", Db.L(tab, "tenant_id")), ("$ct", cloudId.Value), ("$at", now),
                    ("$cd", creditDueAt), ("$cs", creditSettledAt),
                    ("$dt", Db.S(tr, "discount_type")), ("$dv", Db.DN(tr, "discount_value")), ("$dr", Db.S(tr, "discount_reason")), ("$db", Db.LN(tr, "discount_by")),
                    ("$tw", Db.LN(tr, "tagged_waiter_id")), ("$tcw", Db.LN(tr, "tagged_washer_id")));
                MarkPending(cn, "tab_updates", updId);
            }
            // Logging happens after the commit, and the credit portion appears in the log only
            // when it is above 0.01.
            tx.Commit();
            Log.Write($"closed tab {tabId}: total {Money.Format(Db.D(tab, "total_amount"))}, paid {Money.Format(paidNow)}"
                + (creditAmount > 0.01 ? $", {Money.Format(creditAmount)} on credit" : ""));
        }
        // The notification is sent after the transaction, connection and lock have all been
        // released.
        Db.NotifyChanged();
    }

    /// <summary>What's been paid against a tab so far (used to pre-fill the close dialog).</summary>
    public static double PaidTotal(long tabId)
    {
        using var cn = Db.Open();
        // COALESCE makes a tab with no payments read as 0 rather than NULL.
        return Convert.ToDouble(Db.Scalar(cn, "SELECT COALESCE(SUM(amount), 0) FROM payments WHERE tab_id = $t", ("$t", tabId)) ?? 0d);
    }

    /// <summary>
    /// Removes a tab that never had anything recorded against it - accidental opens shouldn't
    /// sit on the floor. Refused once a line, a payment, or a cloud copy exists: real trade is
    /// voided, never deleted.
    /// </summary>
    public static bool DeleteEmptyTab(long tabId)
    {
        lock (Db.WriteLock)
        using (var cn = Db.Open())
        {
            // Any order line, even one already removed and synced as a deletion elsewhere, blocks
            // deletion only while it still exists in order_items.
            if (Db.Exists(cn, "SELECT 1 FROM order_items WHERE tab_id = $t", ("$t", tabId))) return false;
            // Any recorded payment keeps the tab.
            if (Db.Exists(cn, "SELECT 1 FROM payments WHERE tab_id = $t", ("$t", tabId))) return false;
            // A tab that already has a cloud copy is kept.
            if (Db.Exists(cn, "SELECT 1 FROM sync_state WHERE local_table = 'tabs' AND local_id = $t AND status = 'synced'", ("$t", tabId))) return false;
            // A closed (or unknown) tab is refused before the delete, so it keeps its pending sync row.
            if (!Db.Exists(cn, "SELECT 1 FROM tabs WHERE id = $t AND status = 'open'", ("$t", tabId))) return false;
            // The delete repeats the status filter alongside the check above.
            Db.Exec(cn, "DELETE FROM tabs WHERE id = $t AND status = 'open'", ("$t", tabId));
            // The tab's sync_state row is dropped, so the sync step has no pending entry pointing
            // at a row that is gone.
            Db.Exec(cn, "DELETE FROM sync_state WHERE local_table = 'tabs' AND local_id = $t", ("$t", tabId));
        }
        // Each refusal returns false before reaching this line, so the notification and true are
        // only reached after a delete.
        Db.NotifyChanged();
        return true;
    }

    // -- Local sales report ----------------------------------------------------------------------

    /// <summary>
    /// "Today", partitioned by the business's day-cutoff rather than midnight:
    /// the day runs from one morning cutoff to the next (default 06:00), so a closing that
    /// happens at 02:00 still belongs to the previous business day.
    /// </summary>
    public static string BusinessToday() => BusinessDay(DateTime.Now);

    /// <summary>The business day an instant belongs to (see <see cref="BusinessToday"/>).</summary>
    public static string BusinessDay(DateTime at)
    {
        // The cutoff is read from the tenant on every call.
        string cut;
        using (var cn = Db.Open())
            cut = Db.Scalar(cn, "SELECT day_cutoff FROM tenants LIMIT 1") as string ?? "06:00:00";
        // A missing or unparsable cutoff falls back to 6 hours.
        var cutoff = TimeSpan.TryParse(cut, System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : TimeSpan.FromHours(6);
        // The comparison is strict. With a 06:00 cutoff, 02:00 on a Tuesday belongs to Monday,
        // while 06:00 exactly belongs to Tuesday.
        var day = at.TimeOfDay < cutoff ? at.Date.AddDays(-1) : at.Date;
        return day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    // -- Managed products ------------------------------------------------------------------------

    /// <summary>
    /// Every product for management, inactive ones included and ingredients excluded,
    /// active first then by name.
    /// </summary>
    public static List<ManagedProduct> ManagedProducts()
    {
        using var cn = Db.Open();
        // Inactive products are included and sorted after active ones. Name order ignores case,
        // and a NULL type reads as "drink".
        return Db.Rows(cn, "SELECT * FROM products WHERE is_ingredient = 0 ORDER BY is_active DESC, name COLLATE NOCASE")
            .Select(r => new ManagedProduct(Db.L(r, "id"), Db.S(r, "name") ?? "", Db.S(r, "type") ?? "drink",
                Db.S(r, "category"), Db.D(r, "price"), Db.DN(r, "cost_price"),
                Db.S(r, "base_unit"), Db.S(r, "barcode"), Db.B(r, "track_stock"), Db.B(r, "is_active")))
            .ToList();
    }

    public static LocalSales LocalSalesFor(string businessDate, long? userId)
    {
        // Bounded by the business day's cutoff (default 06:00 - every sale row carries a paid_at /
        // closed_at).
        string cut;
        // The cutoff text is used exactly as stored to build both window bounds.
        using (var cn = Db.Open())
            cut = Db.Scalar(cn, "SELECT day_cutoff FROM tenants LIMIT 1") as string ?? "06:00:00";
        // For business date D with cutoff 06:00:00, the window runs from "D 06:00:00" up to, but
        // not including, "D+1 06:00:00". The bounds are compared as text against paid_at and
        // closed_at.
        var from = businessDate + " " + cut;
        var to = DateTime.Parse(businessDate, System.Globalization.CultureInfo.InvariantCulture).AddDays(1)
            .ToString("yyyy-MM-dd") + " " + cut;

        using var c = Db.Open();
        // With a user given, payments are filtered by who recorded them, but tabs and items are
        // filtered by waiter. The two totals can therefore cover different tabs.
        var userPay = userId is null ? "" : " AND p.recorded_by = $u";
        // Payments are grouped by raw mode and shown by label, with the largest total first.
        var byMode = Db.Rows(c,
            "SELECT p.mode, COUNT(*) AS n, SUM(p.amount) AS total FROM payments p WHERE p.paid_at >= $f AND p.paid_at < $to" + userPay +
            " GROUP BY p.mode ORDER BY total DESC", ("$f", from), ("$to", to), ("$u", userId))
            .Select(r => (Label: PaymentModes.Label(Db.S(r, "mode") ?? ""), Count: (int)Db.L(r, "n"), Amount: Db.D(r, "total")))
            .ToList();
        var userTab = userId is null ? "" : " AND t.waiter_id = $u";
        // This counts and sums closed tabs whose closed_at falls in the window.
        var tabs = Db.Row(c, "SELECT COUNT(*) AS n, COALESCE(SUM(t.total_amount), 0) AS total FROM tabs t WHERE t.status = 'closed' AND t.closed_at >= $f AND t.closed_at < $to" + userTab,
            ("$f", from), ("$to", to), ("$u", userId));
        // Items are grouped by snapshot name, so a renamed product shows up as two entries. Only
        // the 40 highest-earning names are kept.
        var top = Db.Rows(c, @"SELECT oi.product_name_snapshot AS name, SUM(oi.qty) AS qty, SUM(oi.line_total) AS amount FROM order_items oi
                JOIN tabs t ON t.id = oi.tab_id WHERE t.status = 'closed' AND t.closed_at >= $f AND t.closed_at < $to" + userTab + @"
                GROUP BY oi.product_name_snapshot ORDER BY amount DESC LIMIT 40", ("$f", from), ("$to", to), ("$u", userId))
            .Select(r => (Name: Db.S(r, "name") ?? "", Qty: Db.D(r, "qty"), Amount: Db.D(r, "amount")))
            .ToList();
        // Open tabs are counted without a time bound, so tabs opened on earlier days are included.
        var open = Db.Row(c, "SELECT COUNT(*) AS n, COALESCE(SUM(t.total_amount), 0) AS total FROM tabs t WHERE t.status = 'open'" + userTab, ("$u", userId));
        // The cash total sums every mode whose label equals the label for "cash". The grand total
        // is the sum across all modes.
        return new LocalSales(byMode, byMode.Sum(m => m.Amount), byMode.Where(m => m.Label == PaymentModes.Label("cash")).Sum(m => m.Amount), (int)Db.L(tabs, "n"), Db.D(tabs, "total"), top, (int)Db.L(open, "n"), Db.D(open, "total"));
    }

    // -- Sync state (shown on the Sync tab and the tray) ------------------------------------------

    public static void MarkPending(SqliteConnection c, string table, long localId)
    {
        // OR IGNORE skips the insert when it conflicts with an existing sync_state row, so a
        // status already set for that row is not reset to pending.
        Db.Exec(c, "INSERT OR IGNORE INTO sync_state (local_table, local_id, status) VALUES ($t, $id, 'pending')",
            ("$t", table), ("$id", localId));
    }

    public static (int Pending, int Failed) SyncBacklog()
    {
        using var cn = Db.Open();
        // Pending and failed counts come from separate queries, and synced rows are not counted.
        var pending = Convert.ToInt32(Db.Scalar(cn, "SELECT COUNT(*) FROM sync_state WHERE status = 'pending'"));
        var failed = Convert.ToInt32(Db.Scalar(cn, "SELECT COUNT(*) FROM sync_state WHERE status = 'failed'"));
        return (pending, failed);
    }

    public static List<(string Table, long Id, string? Error)> FailedRows()
    {
        using var cn = Db.Open();
        // Shows the 50 most recent failures by sync_state id, with each one's last error text.
        return Db.Rows(cn, "SELECT local_table, local_id, last_error FROM sync_state WHERE status = 'failed' ORDER BY id DESC LIMIT 50")
            .Select(r => (Db.S(r, "local_table")!, Db.L(r, "local_id"), Db.S(r, "last_error")))
            .ToList();
    }
}
