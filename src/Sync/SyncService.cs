/*
 * Keeps a local SQLite store and a remote HTTP service in step, with RunAsync as the main entry. A
 * run optionally downloads tenant, users, products, waiters, washers and customers in one
 * transaction. It then posts each pending or failed sync_state row for customers, tabs,
 * order_items and payments, parents first and with local foreign keys swapped for cloud ids, then
 * order_item_deletions and tab_updates. Last, it sends the cloud ids of local open tabs and merges
 * the server's reply. The sync_state table is the shared ledger that maps local rows to cloud ids
 * with a pending, failed or synced status, and the pull, push and merge steps all read or write
 * it. RunGate lets one run proceed at a time, a background loop repeats runs, and separate
 * one-shot methods post products, stock counts and deliveries or fetch reports without queuing
 * anything.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Obremex.Core.Data;

namespace Obremex.Core.Sync;

/// <summary>
/// Two-way sync with the online admin panel. Every message carries the hub secret,
/// so a request can't come from any program that merely knows the address.
/// </summary>
public static class SyncService
{
    /// <summary>
    /// Raised from RunAsync's finally block, so it fires after every run that got past the setup
    /// check and the gate, whether the run succeeded or failed.
    /// </summary>
    public static event Action? StatusChanged;
    /// <summary>
    /// Set to local time only when a run finishes without an exception and never cleared on
    /// failure, so it always holds the last good run.
    /// </summary>
    public static DateTime? LastSuccess { get; private set; }
    /// <summary>
    /// Null after a fully good run. After a good run whose tab download was unavailable it holds a
    /// note. After a failed run it holds the offline text or the exception message.
    /// </summary>
    public static string? LastError { get; private set; }
    /// <summary>
    /// Starts false, becomes true after a run with no exception, and returns to false after any
    /// exception.
    /// </summary>
    public static bool Online { get; private set; }

    /// <summary>
    /// One client is shared by every request. When the 20-second timeout is hit, the call throws
    /// TaskCanceledException, which RunAsync reports with the offline message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Cancellation source of the current background loop. StartBackground replaces it and
    /// StopBackground cancels it.
    /// </summary>
    private static CancellationTokenSource? _loop;
    /// <summary>
    /// Holds a single slot. RunAsync tries to take it with a zero wait, so a second caller returns
    /// at once instead of queuing behind the first.
    /// </summary>
    private static readonly SemaphoreSlim RunGate = new(1, 1);

    // Tables whose rows can be sent as-is once their foreign keys are remapped,
    // in dependency order (parents before children).
    private static readonly string[] TablesOrder = ["customers", "tabs", "order_items", "payments"];

    /// <summary>
    /// Lists, per table, the only columns copied into a push body. Columns that are absent or null
    /// in the row are left out. The row's own id and tenant_id are not listed, so the server
    /// receives local_ref in place of the local primary key. Any column named in FkRemap is
    /// replaced by the parent's cloud id.
    /// </summary>
    private static readonly Dictionary<string, string[]> Columns = new()
    {
        ["customers"] = ["name", "phone", "table_number", "notes"],
        ["tabs"] = ["source", "requested_payment_mode", "customer_id", "table_number", "waiter_id", "status",
            "opened_at", "closed_at", "is_takeaway", "rider_cost", "subtotal", "packaging_total", "total_amount",
            "credit_due_at", "credit_settled_at", "notes", "receipt_token",
            "complimentary_reason", "complimentary_by", "discount_type", "discount_value", "discount_reason",
            "discount_by", "tagged_waiter_id", "tagged_washer_id"],
        ["order_items"] = ["tab_id", "idempotency_key", "product_id", "performed_by", "product_name_snapshot",
            "qty", "unit_price_snapshot", "cost_price_snapshot", "is_bucket", "is_exchange", "bucket_size_snapshot",
            "packaging_cost_snapshot", "line_total", "kitchen_status", "service_slot_label", "service_returned_at", "created_at"],
        ["payments"] = ["tab_id", "amount", "mode", "reference", "paid_at", "recorded_by", "rider_id"],
    };

    // local-id columns -> table they point into
    private static readonly Dictionary<string, Dictionary<string, string>> FkRemap = new()
    {
        ["tabs"] = new() { ["customer_id"] = "customers" },
        ["order_items"] = new() { ["tab_id"] = "tabs" },
        ["payments"] = new() { ["tab_id"] = "tabs" },
    };

    /// <summary>
    /// Pairing uses only the slug and the one-off code; the secret it returns is handed back to the
    /// caller rather than stored here.
    /// </summary>
    public static async Task<(bool ok, string? secret, string? error)> PairAsync(string cloudUrl, string slug, string code)
    {
        try
        {
            // GetStringAsync throws HttpRequestException with a StatusCode on a non-success reply,
            // which is reported as a refusal. DNS, timeout and transport failures carry no status
            // and fall through to the connection message.
            var body = await Http.GetStringAsync($"{cloudUrl}/hub_pair.php?biz={Uri.EscapeDataString(slug)}&code={Uri.EscapeDataString(code)}");
            return ParsePair(body);
        }
        catch (HttpRequestException e) when (e.StatusCode != null)
        { return (false, null, "The server refused the pairing."); }
        catch (Exception) { return (false, null, "Couldn't reach the server - check the address and the internet connection."); }
    }

    /// <summary>
    /// Any exception while reading the body is caught, including a page of HTML where JSON was
    /// expected, and turned into the fixed reply message below.
    /// </summary>
    private static (bool, string?, string?) ParsePair(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // When ok is true the secret is taken from the reply. Otherwise the server's error
            // text is used, or "Pairing failed." when that text is null.
            return J.Bool(root, "ok", false)
                ? (true, J.Str(root, "secret"), null)
                : (false, null, J.Str(root, "error") ?? "Pairing failed.");
        }
        catch
        {
            return (false, null, "Unexpected reply from the server - is this the right address? (A free host that shows a browser check page can't be used.)");
        }
    }

    /// <summary>
    /// Unlike GetStringAsync, GetAsync does not throw on an error status. The body of an error
    /// reply is returned as-is and left for the caller's JSON parse and ok check to reject.
    /// </summary>
    private static async Task<string> GetAsync(string url)
    {
        using var resp = await Http.GetAsync(url);
        return await resp.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The status code is ignored here too; only the body matters. The content type is set
    /// explicitly because StringContent with an encoding otherwise labels the body text/plain.
    /// </summary>
    private static async Task<string> PostJsonAsync(string url, string json)
    {
        using var content = new StringContent(json, Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        using var resp = await Http.PostAsync(url, content);
        return await resp.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Settings are read on every call, so a changed URL, slug or secret takes effect on the next
    /// request. A null slug or secret becomes an empty query value.
    /// </summary>
    private static string Url(string endpoint)
    {
        var s = AppSettings.Current;
        return $"{s.CloudUrl}/{endpoint}?biz={Uri.EscapeDataString(s.TenantSlug ?? "")}&secret={Uri.EscapeDataString(s.Secret ?? "")}";
    }

    /// <summary>Pull staff/products if asked, push local changes, then pull open tabs. Returns a short result line.</summary>
    public static async Task<string> RunAsync(bool includeReference = false)
    {
        // Returns before the gate is touched, so no status properties change and StatusChanged is
        // not raised.
        if (!AppSettings.Current.SetupComplete) return "Not set up yet.";
        // WaitAsync(0) returns false immediately when another run holds the slot.
        if (!await RunGate.WaitAsync(0)) return "A sync is already running.";
        try
        {
            // A failed reference pull is turned into an HttpRequestException, so the catch reports
            // it as offline and nothing is pushed in that run.
            if (includeReference && !await PullReferenceAsync())
                throw new HttpRequestException("Couldn't download staff and products.");
            // Pushing comes before PullTabsAsync. Tabs sent here are already synced with cloud ids
            // when the open-tab list is built, and their pending status is cleared, so
            // MergeCloudTab no longer skips them.
            var pushed = await PushAsync();
            // A deletion carries only the cloud id of the removed line, read from the row's
            // cloud_order_item_id.
            pushed += await PushSimpleAsync("order_item_deletions", "hub_order_item_delete.php", row => new JsonObject
                { ["order_item_id"] = Db.L(row, "cloud_order_item_id") });
            pushed += await PushSimpleAsync("tab_updates", "hub_tab_update.php", TabUpdatePayload);
            // A network exception here still fails the whole run. A non-JSON reply or ok false
            // only returns false, and the run still counts as a success.
            var tabsPulled = await PullTabsAsync();
            Online = true;
            LastSuccess = DateTime.Now;
            LastError = tabsPulled ? null : "Tab download not available on this server.";
            // The count covers only rows the server accepted. For example, 1 gives "Sent 1
            // change.", 3 gives "Sent 3 changes." and 0 gives "Up to date."
            return pushed > 0 ? $"Sent {pushed} change{(pushed == 1 ? "" : "s")}." : "Up to date.";
        }
        catch (Exception e)
        {
            Online = false;
            // Network errors and timeouts get the friendly offline text. Other exceptions, such as
            // a database error, show their own message.
            LastError = e is HttpRequestException or TaskCanceledException
                ? "Offline - changes are kept on this PC and sent when the internet is back."
                : e.Message;
            Log.Write("sync: " + e.Message);
            return LastError;
        }
        finally
        {
            // The gate is released before the event fires, so a handler that starts another run
            // finds the slot free.
            RunGate.Release();
            StatusChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns false without touching the database on a network error, a non-JSON body, or a reply
    /// without ok and tenant. On success, all reference tables are written in one transaction and
    /// listeners are notified afterwards.
    /// </summary>
    public static async Task<bool> PullReferenceAsync()
    {
        string body;
        try
        {
            // Because GetAsync ignores the status, an HTTP error arrives here as a body and is
            // rejected by the parse or the ok check.
            body = await GetAsync(Url("hub_export.php"));
        }
        catch (Exception e)
        {
            Log.Write("pull failed: " + e.Message);
            return false;
        }
        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); }
        catch
        {
            // Only the first 120 characters are logged. Math.Min keeps Substring in range when the
            // body is shorter.
            Log.Write("pull: not JSON - " + body.Substring(0, Math.Min(120, body.Length)));
            return false;
        }
        using (doc)
        {
            var root = doc.RootElement;
            if (!J.Bool(root, "ok") || !J.Has(root, "tenant")) { Log.Write($"pull refused: {J.Str(root, "error")}"); return false; }
            // A licence token is accepted only when it is non-empty and not the literal text
            // "null". The server time is passed along with it.
            if (J.Str(root, "license") is { Length: > 0 } token && token != "null")
                Licensing.LicenseService.AcceptToken(token, J.Lng(root, "server_time"));

            // If any statement below throws, the transaction is disposed without a commit, which
            // rolls back every write of this pull; the exception then reaches RunAsync.
            lock (Db.WriteLock)
            {
                using var conn = Db.Open();
                using var tx = conn.BeginTransaction();

                var t = root.GetProperty("tenant");
                // When business_settings is absent, bs becomes a default JsonElement, whose kind
                // is Undefined. Bs then returns null for every settings column.
                var bs = J.Get(root, "business_settings") ?? default;
                // Clearing tenants first leaves exactly one row afterwards: the downloaded tenant.
                Db.Exec(conn, "DELETE FROM tenants");
                // Missing values fall back to currency UGX, country UG and cutoff 06:00:00.
                // has_shop and has_bar are 1 only when read as true. has_kitchen,
                // remove_needs_approval, tab_product_search and cash_advance_on are 0 only when
                // J.Has finds the key and J.Bool reads false, and 1 otherwise.
                Db.Exec(conn, @"INSERT INTO tenants (id, name, slug, currency_code, country_code, tagline, address, phone, logo_url, has_shop, has_bar, has_kitchen,
                        day_cutoff, remove_needs_approval, tab_product_search, cash_advance_on, ask_qty_price, momo_details, airtel_details)
                    VALUES ($id, $n, $s, $cur, $cc, $tag, $addr, $ph, $logo, $shop, $bar, $kit, $cut, $rna, $tps, $cao, $aqp, $momo, $airtel)",
                    ("$id", J.Lng(t, "id")), ("$n", J.Str(t, "name")), ("$s", J.Str(t, "slug")),
                    ("$cur", J.Str(t, "currency_code") ?? "UGX"), ("$cc", J.Str(t, "country_code") ?? "UG"),
                    ("$tag", Bs(bs, "tagline")), ("$addr", Bs(bs, "address")), ("$ph", Bs(bs, "phone")), ("$logo", Bs(bs, "logo_url")),
                    ("$shop", J.Bool(t, "has_shop", false) ? 1 : 0), ("$bar", J.Bool(t, "has_bar", false) ? 1 : 0), ("$kit", J.Has(t, "has_kitchen") && !J.Bool(t, "has_kitchen", false) ? 0 : 1),
                    ("$cut", J.Str(t, "day_cutoff") ?? "06:00:00"), ("$rna", J.Has(t, "remove_needs_approval") && !J.Bool(t, "remove_needs_approval", false) ? 0 : 1),
                    ("$tps", J.Has(t, "tab_product_search") && !J.Bool(t, "tab_product_search", false) ? 0 : 1),
                    ("$cao", J.Has(t, "cash_advance_on") && !J.Bool(t, "cash_advance_on", false) ? 0 : 1),
                    // nullable flag: only override an explicit value from the server
                    ("$aqp", !J.Has(t, "ask_qty_price") ? -1 : (J.Bool(t, "ask_qty_price", false) ? 1 : 0)),
                    ("$momo", Bs(bs, "momo_details")), ("$airtel", Bs(bs, "airtel_details")));

                // Users are upserted by their cloud id. Users missing from the download are
                // neither removed nor deactivated here, unlike products.
                if (J.Get(root, "users") is { } usersEl)
                {
                    foreach (var u in usersEl.EnumerateArray())
                    {
                        Db.Exec(conn, @"INSERT OR REPLACE INTO users (id, tenant_id, name, username, password_hash, pin_hash, role, is_active)
                            VALUES ($id, $t, $n, $u, $p, $pin, $r, $a)",
                            ("$id", J.Lng(u, "id")), ("$t", J.Lng(u, "tenant_id")), ("$n", J.Str(u, "name") ?? ""), ("$u", J.Str(u, "username") ?? ""),
                            ("$p", J.Str(u, "password_hash") ?? ""), ("$pin", J.Str(u, "pin_hash")), ("$r", J.Str(u, "role") ?? ""), ("$a", J.Bool(u, "is_active", true) ? 1 : 0));
                    }
                }

                if (J.Get(root, "products") is { } productsEl)
                {
                    var ids = new List<long>();
                    foreach (var p in productsEl.EnumerateArray())
                    {
                        // A product without an id contributes 0, which already sits in the IN list
                        // below.
                        ids.Add(J.Lng(p, "id") ?? 0);
                        UpsertProduct(conn, p);
                    }
                    // Deactivate (don't delete) anything removed online, so old rows keep resolving.
                    var list = string.Join(",", ids.Prepend(0));
                    // Prepending 0 keeps the list valid when the array is empty: the SQL becomes
                    // NOT IN (0) instead of NOT IN (). For example, ids 5 and 9 give "0,5,9". The
                    // next DELETE then removes the deactivated rows that no order_items row
                    // references.
                    Db.Exec(conn, $"UPDATE products SET is_active = 0 WHERE id NOT IN ({list})");
                    // Drop unused local-only products no longer in the cloud (best effort).
                    Db.Exec(conn, $"DELETE FROM products WHERE id NOT IN ({list}) AND id NOT IN (SELECT product_id FROM order_items)");
                }
                // The waiters table is emptied even when tab_waiters is absent from the reply, so
                // that case leaves it empty.
                Db.Exec(conn, "DELETE FROM tab_waiters");
                if (J.Get(root, "tab_waiters") is { } tabWaitersEl)
                    foreach (var w in tabWaitersEl.EnumerateArray())
                        Db.Exec(conn, "INSERT OR REPLACE INTO tab_waiters (id, name) VALUES ($id, $n)", ("$id", J.Lng(w, "id")), ("$n", J.Str(w, "name") ?? ""));
                // The washers table is replaced the same way: it is cleared first and refilled
                // only from the reply.
                Db.Exec(conn, "DELETE FROM tab_washers");
                if (J.Get(root, "tab_washers") is { } tabWashersEl)
                    foreach (var w in tabWashersEl.EnumerateArray())
                        Db.Exec(conn, "INSERT OR REPLACE INTO tab_washers (id, name) VALUES ($id, $n)", ("$id", J.Lng(w, "id")), ("$n", J.Str(w, "name") ?? ""));

                // Customers are matched through sync_state rather than by id, because they have
                // local ids. The tenant id comes from the tenant object, or 0 when it is missing.
                if (J.Get(root, "customers") is { } customersEl)
                    foreach (var cu in customersEl.EnumerateArray())
                        UpsertCustomer(conn, J.Lng(t, "id") ?? 0, cu);

                // Nothing from this pull is visible to other connections until this commit.
                tx.Commit();
            }
        }
        // Listeners are notified after the commit and outside the lock.
        Db.NotifyChanged();
        Log.Write("downloaded staff, products and customers");
        return true;
    }

    /// <summary>
    /// Products are stored under their cloud id with INSERT OR REPLACE, so local and cloud product
    /// ids are the same. Missing values default to type "drink", price 0, packaging 0 and active.
    /// This is shared by the reference pull and SaveProductAsync.
    /// </summary>
    private static void UpsertProduct(SqliteConnection c, JsonElement p)
    {
        Db.Exec(c, @"INSERT OR REPLACE INTO products (id, tenant_id, name, type, category, price, cost_price, packaging_cost, is_bucket_eligible,
                bucket_size, bucket_price, bucket_group, is_refillable, refill_price, is_active, image_url, barcode, track_stock, base_unit, is_ingredient)
            VALUES ($id, $t, $n, $ty, $cat, $pr, $cost, $pk, $be, $bs, $bp, $bg, $rf, $rp, $a, $img, $bc, $ts, $bu, $ing)",
            ("$id", J.Lng(p, "id")), ("$t", J.Lng(p, "tenant_id")), ("$n", J.Str(p, "name") ?? ""), ("$ty", J.Str(p, "type") ?? "drink"),
            ("$cat", J.Str(p, "category")), ("$pr", J.Dbl(p, "price") ?? 0), ("$cost", J.Dbl(p, "cost_price")), ("$pk", J.Dbl(p, "packaging_cost") ?? 0),
            ("$be", J.Bool(p, "is_bucket_eligible", false) ? 1 : 0), ("$bs", J.Lng(p, "bucket_size")), ("$bp", J.Dbl(p, "bucket_price")),
            ("$bg", J.Str(p, "bucket_group")), ("$rf", J.Bool(p, "is_refillable", false) ? 1 : 0), ("$rp", J.Dbl(p, "refill_price")),
            ("$a", J.Bool(p, "is_active", true) ? 1 : 0), ("$img", J.Str(p, "image_url")), ("$bc", J.Str(p, "barcode")),
            ("$ts", J.Bool(p, "track_stock", false) ? 1 : 0), ("$bu", J.Str(p, "base_unit")), ("$ing", J.Bool(p, "is_ingredient", false) ? 1 : 0));
    }

    /// <summary>
    /// A bs of any non-object kind, including the default Undefined element, yields null.
    /// </summary>
    private static string? Bs(JsonElement bs, string name) =>
        bs.ValueKind == JsonValueKind.Object ? J.Str(bs, name) : null;

    /// <summary>
    /// A customer not yet mapped is inserted with a new local id and recorded as synced, so the
    /// push queries, which read only pending and failed rows, never send it back. A mapped customer
    /// has its name, phone, table and notes updated, while tenant and created_at are kept.
    /// </summary>
    private static void UpsertCustomer(SqliteConnection c, long tenantId, JsonElement cu)
    {
        var cloudId = J.Lng(cu, "id") ?? 0;
        // This lookup has no status filter, unlike LocalIdFor, so a mapping in any status counts.
        // The as long? cast yields null when no row is found.
        var localId = Db.Scalar(c, "SELECT local_id FROM sync_state WHERE local_table = 'customers' AND cloud_id = $c", ("$c", cloudId)) as long?;
        (string, object?)[] cols =
        [
            ("$t", tenantId), ("$n", J.Str(cu, "name")), ("$p", J.Str(cu, "phone")),
            ("$tn", J.Str(cu, "table_number")), ("$no", J.Str(cu, "notes"))
        ];
        if (localId == null)
        {
            // created_at comes from the cloud, or the local clock when it is missing.
            var id = Db.Insert(c, "INSERT INTO customers (tenant_id, name, phone, table_number, notes, created_at) VALUES ($t, $n, $p, $tn, $no, $at)",
                [.. cols, ("$at", J.Str(cu, "created_at") ?? Clock.Now())]);
            MarkSyncedFromCloud(c, "customers", id, cloudId);
        }
        else
        {
            // Skip(1) drops $t, because the UPDATE never touches tenant_id.
            Db.Exec(c, "UPDATE customers SET name = $n, phone = $p, table_number = $tn, notes = $no WHERE id = $id", [.. cols.Skip(1), ("$id", localId)]);
        }
    }

    /// <summary>
    /// Tables are handled in TablesOrder. For each, the queued state ids are read first and each
    /// row's body is built on a short-lived connection that is closed before the HTTP call. No
    /// connection is held while waiting on the network. Rows with failed status are retried on
    /// every run. The method returns the number of rows the server accepted.
    /// </summary>
    private static async Task<int> PushAsync()
    {
        var synced = 0;
        foreach (var table in TablesOrder)
        {
            List<(long StateId, long LocalId)> rows;
            using (var conn = Db.Open())
            {
                // Ordering by local_id sends older rows first within each table.
                rows = [.. Db.Rows(conn, "SELECT id, local_id FROM sync_state WHERE local_table = $t AND status IN ('pending', 'failed') ORDER BY local_id", ("$t", table))
                    .Select(r => (Db.L(r, "id"), Db.L(r, "local_id")))];
            }
            foreach (var (stateId, localId) in rows)
            {
                JsonObject body;
                using (var conn = Db.Open())
                {
                    var row = Db.Row(conn, $"SELECT * FROM {table} WHERE id = $id", ("$id", localId));
                    if (row == null)
                    {
                        // When the source row is gone, its queue entry is dropped so it stops
                        // being retried. The continue leaves the lock block normally.
                        lock (Db.WriteLock) { Db.Exec(conn, "DELETE FROM sync_state WHERE id = $id", ("$id", stateId)); continue; }
                    }

                    body = new JsonObject { ["table"] = table, ["local_ref"] = LocalRef(conn, table, localId) };
                    var ok = true;
                    foreach (var col in Columns[table])
                    {
                        // Absent and null columns are omitted from the body, not sent as null.
                        if (!row.TryGetValue(col, out var v) || v == null) continue;
                        if (FkRemap.TryGetValue(table, out var map) && map.TryGetValue(col, out var parentTable))
                        {
                            // A foreign key is sent as the parent's synced cloud id. If the parent
                            // is pending, failed or unmapped, the whole row is skipped and keeps
                            // its status for the next run. For example, a payment whose tab failed
                            // to sync waits. Parents pushed earlier in the same run are already
                            // synced because TablesOrder lists them first.
                            var cloudParent = CloudIdFor(conn, parentTable, Convert.ToInt64(v));
                            if (cloudParent == null) { ok = false; break; }
                            body[col] = cloudParent.Value;
                        }
                        else
                        {
                            // Longs and doubles stay numeric in the JSON, and any other value is
                            // sent as its string form.
                            body[col] = v is long l ? l : v is double d ? d : v.ToString();
                        }
                    }
                    if (!ok) continue; // parent not synced yet - retry next round
                }

                // A network exception leaves PushAsync at this point. The remaining rows wait for
                // the next run, while responses already applied stay recorded.
                var resp = await PostJsonAsync(Url("hub_import.php"), body.ToJsonString());
                // The returned cloud_id is stored because CloudIdFor and LocalIdFor later depend
                // on this mapping.
                if (ApplyResponse(stateId, resp, expectCloudId: true)) synced++;
            }
        }
        return synced;
    }

    /// <summary>
    /// tab_id is the row's stored cloud_tab_id, so no remap is needed. Status and both tagged ids
    /// are always sent, with 0 for null ids. The date fields are sent only when set. The
    /// complimentary pair is sent only with a reason, and the discount group only with a discount
    /// type, defaulting to 0 and an empty reason.
    /// </summary>
    private static JsonObject TabUpdatePayload(Dictionary<string, object?> row)
    {
        var o = new JsonObject { ["tab_id"] = Db.L(row, "cloud_tab_id"), ["status"] = Db.S(row, "status") };
        foreach (var col in new[] { "closed_at", "credit_due_at", "credit_settled_at" })
        {
            var v = Db.S(row, col);
            if (v != null) o[col] = v;
        }
        if (Db.S(row, "complimentary_reason") is { } comp)
        { o["complimentary_reason"] = comp; o["complimentary_by"] = Db.LN(row, "complimentary_by") ?? 0; }
        if (Db.S(row, "discount_type") is { } dt)
        {
            o["discount_type"] = dt; o["discount_value"] = Db.DN(row, "discount_value") ?? 0;
            o["discount_reason"] = Db.S(row, "discount_reason") ?? ""; o["discount_by"] = Db.LN(row, "discount_by") ?? 0;
        }
        o["tagged_waiter_id"] = Db.LN(row, "tagged_waiter_id") ?? 0;
        o["tagged_washer_id"] = Db.LN(row, "tagged_washer_id") ?? 0;
        return o;
    }

    /// <summary>Push rows for small standalone tables (item deletions and tab updates).</summary>
    private static async Task<int> PushSimpleAsync(string table, string endpoint, Func<Dictionary<string, object?>, JsonObject> build)
    {
        // Unlike PushAsync, there is no foreign-key remap and no parent ordering. Each builder
        // produces the whole body from one row.
        var synced = 0;
        List<(long StateId, long LocalId)> rows;
        using (var conn = Db.Open())
            rows = [.. Db.Rows(conn, "SELECT id, local_id FROM sync_state WHERE local_table = $t AND status IN ('pending', 'failed') ORDER BY local_id", ("$t", table))
                .Select(r => (Db.L(r, "id"), Db.L(r, "local_id")))];
        foreach (var (stateId, localId) in rows)
        {
            JsonObject body;
            using (var conn = Db.Open())
            {
                var row = Db.Row(conn, $"SELECT * FROM {table} WHERE id = $id", ("$id", localId));
                if (row == null) continue;
                body = build(row);
                // local_ref is set after the builder runs, so it replaces any value of the same
                // name the builder produced.
                body["local_ref"] = LocalRef(conn, table, localId);
            }
            var resp = await PostJsonAsync(Url(endpoint), body.ToJsonString());
            // Without an expected cloud id, COALESCE leaves these rows' cloud_id as it was.
            if (ApplyResponse(stateId, resp, expectCloudId: false)) synced++;
        }
        return synced;
    }

    /// <summary>
    /// Records a reply in sync_state under Db.WriteLock. An ok reply marks the row synced, clears
    /// last_error and stamps synced_at. Otherwise the server's error is stored, or a generic text
    /// when the body is not JSON, such as an HTML error page. Rows marked failed are picked up
    /// again on the next run, because the push queries select both pending and failed.
    /// </summary>
    private static bool ApplyResponse(long stateId, string body, bool expectCloudId)
    {
        lock (Db.WriteLock)
        using (var conn = Db.Open())
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var r = doc.RootElement;
                if (J.Bool(r, "ok"))
                {
                    // COALESCE keeps the existing cloud_id whenever $cid is null, which happens
                    // when no cloud id is expected or the reply lacks one.
                    Db.Exec(conn, "UPDATE sync_state SET status = 'synced', cloud_id = COALESCE($cid, cloud_id), last_error = NULL, synced_at = $at WHERE id = $id",
                        ("$cid", expectCloudId ? J.Lng(r, "cloud_id") : null), ("$at", Clock.Now()), ("$id", stateId));
                    return true;
                }
                else
                {
                    MarkFailed(conn, stateId, J.Str(r, "error") ?? "Refused by the server");
                }
            }
            catch
            {
                MarkFailed(conn, stateId, "Unexpected reply from the server");
            }
            return false;
        }
    }

    /// <summary>
    /// The row stays queued under failed status. The error text is kept for display and also
    /// written to the log.
    /// </summary>
    private static void MarkFailed(SqliteConnection c, long stateId, string error)
    {
        Db.Exec(c, "UPDATE sync_state SET status = 'failed', last_error = $e WHERE id = $id", ("$e", error), ("$id", stateId));
        Log.Write($"sync refused row {stateId}: {error}");
    }

    /// <summary>
    /// The reference has the form slug:d&lt;install id&gt;:table:localId. For example, slug bar1,
    /// install id 7 and tab 42 give "bar1:d7:tabs:42". When device_info has no row, the device part
    /// becomes "dw".
    /// </summary>
    private static string LocalRef(SqliteConnection c, string table, long localId) =>
        $"{AppSettings.Current.TenantSlug}:d{Db.Scalar(c, "SELECT install_id FROM device_info LIMIT 1") ?? "w"}:{table}:{localId}";

    /// <summary>
    /// Only synced mappings count, so a parent still waiting to be pushed yields null and holds
    /// back its children.
    /// </summary>
    private static long? CloudIdFor(SqliteConnection c, string table, long localId) =>
        Db.Scalar(c, "SELECT cloud_id FROM sync_state WHERE local_table = $t AND local_id = $id AND status = 'synced'", ("$t", table), ("$id", localId)) as long?;

    /// <summary>
    /// This reverse lookup also ignores unsynced mappings and takes the first match.
    /// </summary>
    private static long? LocalIdFor(SqliteConnection c, string table, long cloudId) =>
        Db.Scalar(c, "SELECT local_id FROM sync_state WHERE local_table = $t AND cloud_id = $c AND status = 'synced' LIMIT 1", ("$t", table), ("$c", cloudId)) as long?;

    /// <summary>
    /// Rows that arrived from the cloud are recorded directly as synced, so they never enter the
    /// push queue.
    /// </summary>
    private static void MarkSyncedFromCloud(SqliteConnection c, string table, long localId, long cloudId) =>
        Db.Exec(c, "INSERT OR REPLACE INTO sync_state (local_table, local_id, cloud_id, status, synced_at) VALUES ($t, $l, $c, 'synced', $at)",
            ("$t", table), ("$l", localId), ("$c", cloudId), ("$at", Clock.Now()));

    // ---------- open tabs ----------

    /// <summary>Send the cloud ids of the open tabs here and merge the server's answer: tabs it reports missing are
    /// removed here, the others are merged. Returns false when the server doesn't support it.</summary>
    private static async Task<bool> PullTabsAsync()
    {
        // With no local tenant row yet, the method returns false, as if the server did not support
        // tab download.
        var tenantId = Repo.Tenant()?.Id ?? 0;
        if (tenantId == 0) return false;

        // The known list holds only local open tabs that already have a synced cloud id. Tabs
        // still waiting to be pushed are left out.
        var known = new JsonArray();
        using (var conn = Db.Open())
            foreach (var r in Db.Rows(conn,
                "SELECT s.cloud_id FROM tabs t JOIN sync_state s ON s.local_table = 'tabs' AND s.local_id = t.id AND s.status = 'synced' WHERE t.status = 'open' AND s.cloud_id IS NOT NULL"))
                known.Add(Db.L(r, "cloud_id"));

        // A network exception propagates to RunAsync. Only a non-JSON reply or ok false makes this
        // method return false.
        var resp = await PostJsonAsync(Url("hub_tabs_sync.php"), new JsonObject { ["known"] = known }.ToJsonString());
        JsonDocument doc;
        try { doc = JsonDocument.Parse(resp); } catch { return false; }
        using (doc)
        {
            var r = doc.RootElement;
            if (!J.Bool(r, "ok")) return false;
            // The setting is saved only when the count actually changed, so Save is not called on
            // every run.
            if (J.Lng(r, "pending_online_orders") is { } pending && pending != AppSettings.Current.PendingOnlineOrders)
            { AppSettings.Current.PendingOnlineOrders = (int)pending; AppSettings.Current.Save(); }

            var merged = 0;
            lock (Db.WriteLock)
            {
                using var conn = Db.Open();
                using var tx = conn.BeginTransaction();

                // No longer open on the cloud side: drop here too, but never over unsynced local edits of the same tab.
                if (J.Get(r, "missing") is { } missing)
                {
                    // Each id is read with GetInt64, so a non-integer entry throws and rolls back
                    // the whole merge.
                    foreach (var m in missing.EnumerateArray())
                    {
                        var local = LocalIdFor(conn, "tabs", m.GetInt64());
                        // A tab with pending or failed local rows is kept, so those edits can
                        // still be pushed.
                        if (local != null && !TabHasPendingRows(conn, local.Value))
                        { DeleteLocalTab(conn, local.Value); merged++; }
                    }
                }
                // Each cloud tab has its own try, so one bad tab is logged and skipped while the
                // others still merge.
                if (J.Get(r, "tabs") is { } tabsEl)
                    foreach (var t in tabsEl.EnumerateArray())
                        try { merged += MergeCloudTab(conn, tenantId, t); }
                        catch (Exception e) { Log.Write($"tab sync skipped cloud tab {J.Lng(t, "id")}: {e.Message}"); }

                tx.Commit();
            }
            // Listeners are notified only when at least one local change was made.
            if (merged > 0) Db.NotifyChanged();
            return true;
        }
    }

    /// <summary>
    /// Returns the number of local changes. An unknown cloud tab is inserted only if open. A known
    /// tab that closed remotely is closed here and the method returns. A known tab reopened
    /// remotely is reopened and its payments pruned. Open tabs then have items and payments
    /// reconciled, and totals are recalculated when anything changed.
    /// </summary>
    private static int MergeCloudTab(SqliteConnection c, long tenantId, JsonElement t)
    {
        var cloudTabId = J.Lng(t, "id") ?? 0;
        var status = J.Str(t, "status") ?? "open";
        var changes = 0;
        var localTabId = LocalIdFor(c, "tabs", cloudTabId);

        if (localTabId == null)
        {
            if (status != "open") return 0; // we never saved this one, so it's not ours to close
            var token = J.Str(t, "receipt_token");
            // A local tab with the same receipt_token already exists, so no second copy is
            // inserted.
            if (token != null && Db.Exists(c, "SELECT 1 FROM tabs WHERE receipt_token = $t", ("$t", token))) return 0;
            // The cloud customer id is mapped to a local id, and becomes null when no synced
            // mapping exists.
            var cust = J.Lng(t, "customer_id") is { } ci ? LocalIdFor(c, "customers", ci) : null;
            // Waiter and tagged ids are copied without remapping, because users are stored under
            // their cloud ids.
            localTabId = Db.Insert(c, @"INSERT INTO tabs (tenant_id, source, customer_id, table_number, waiter_id, status, opened_at, is_takeaway, rider_cost, notes,
                    receipt_token, discount_type, discount_value, discount_reason, tagged_waiter_id, tagged_washer_id)
                VALUES ($t, $src, $c, $tn, $w, 'open', $at, $tk, $rc, $no, $tok, $dt, $dv, $dr, $tw, $tcw)",
                ("$t", tenantId), ("$src", J.Str(t, "source") ?? "staff"), ("$c", cust), ("$tn", J.Str(t, "table_number")),
                ("$w", J.Lng(t, "waiter_id")), ("$at", J.Str(t, "opened_at") ?? Clock.Now()), ("$tk", J.Bool(t, "is_takeaway", false) ? 1 : 0),
                ("$rc", J.Dbl(t, "rider_cost") ?? 0), ("$no", J.Str(t, "notes")), ("$tok", token),
                ("$dt", J.Str(t, "discount_type")), ("$dv", J.Dbl(t, "discount_value")), ("$dr", J.Str(t, "discount_reason")),
                ("$tw", J.Lng(t, "tagged_waiter_id")), ("$tcw", J.Lng(t, "tagged_washer_id")));
            // Recorded as synced, so this tab is not pushed back as new.
            MarkSyncedFromCloud(c, "tabs", localTabId.Value, cloudTabId);
            changes++;
        }
        else
        {
            var localOpen = Db.Exists(c, "SELECT 1 FROM tabs WHERE id = $id AND status = 'open'", ("$id", localTabId.Value));
            // Closes the tab only when it is open here, not open in the cloud, and has no unsent
            // local edits. Items and payments are skipped for a tab being closed.
            if (localOpen && status != "open" && !TabHasPendingRows(c, localTabId.Value))
            {
                Db.Exec(c, "UPDATE tabs SET status = $s, closed_at = $ca, credit_due_at = $cd, credit_settled_at = $cs, complimentary_reason = COALESCE($comp, complimentary_reason) WHERE id = $id",
                    ("$s", status), ("$ca", J.Str(t, "closed_at")), ("$cd", J.Str(t, "credit_due_at")), ("$cs", J.Str(t, "credit_settled_at")),
                    ("$comp", J.Str(t, "complimentary_reason")), ("$id", localTabId.Value));
                return 1; // payments/items aren't needed for a tab we're closing
            }
            if (!localOpen && status == "open" && !TabHasPendingRows(c, localTabId.Value))
            {
                // Reopened on the cloud side and nothing edited here since.
                // Payments the cloud no longer lists for it are removed here too.
                Db.Exec(c, "UPDATE tabs SET status = 'open', closed_at = NULL, credit_due_at = NULL, credit_settled_at = NULL, complimentary_reason = NULL, complimentary_by = NULL WHERE id = $id",
                    ("$id", localTabId.Value));
                // Holds the cloud ids of payments the cloud still lists for this tab; a payment
                // without an id counts as 0.
                var payments = J.Get(t, "payments") is { } pe ? pe.EnumerateArray().Select(p => J.Lng(p, "id") ?? 0).ToHashSet() : [];
                foreach (var lp in Db.Rows(c, "SELECT p.id, s.cloud_id FROM payments p LEFT JOIN sync_state s ON s.local_table = 'payments' AND s.local_id = p.id WHERE p.tab_id = $t", ("$t", localTabId.Value)))
                {
                    // The LEFT JOIN gives a null cloud id for a payment with no sync_state row, so
                    // such a payment is deleted too.
                    var cloudId = Db.LN(lp, "cloud_id");
                    if (cloudId != null && payments.Contains(cloudId.Value)) continue; // still on the cloud
                    Db.Exec(c, "DELETE FROM payments WHERE id = $id", ("$id", Db.L(lp, "id")));
                    Db.Exec(c, "DELETE FROM sync_state WHERE local_table = 'payments' AND local_id = $id", ("$id", Db.L(lp, "id")));
                }
                // Treated as open from here on, so the item and payment reconciliation below runs
                // for the reopened tab.
                localOpen = true;
                changes++;
            }
            // Also reached when the tab is closed on both sides. An open local tab with pending
            // rows still falls through to the item merge.
            if (!localOpen) return changes; // edited here since - keep ours, the edit goes out this run
        }

        // Items: add new, refresh changed, delete removed.
        var cloudIds = new HashSet<long>();
        // Collects every cloud item id for the removal pass below. When the tab has no items key,
        // the set stays empty and every synced local item of the tab is removed.
        if (J.Get(t, "items") is { } itemsEl)
        {
            foreach (var it in itemsEl.EnumerateArray())
            {
                var itCloudId = J.Lng(it, "id") ?? 0;
                cloudIds.Add(itCloudId);
                var qty = J.Dbl(it, "qty") ?? 0;
                var total = J.Dbl(it, "line_total") ?? 0;
                var kitchen = J.Str(it, "kitchen_status") ?? "pending";
                var localItemId = LocalIdFor(c, "order_items", itCloudId);
                if (localItemId != null)
                {
                    var have = Db.Row(c, "SELECT qty, line_total, kitchen_status FROM order_items WHERE id = $id", ("$id", localItemId.Value));
                    // The tolerances are 0.0001 for qty and 0.005 for line_total. For example, 2.0
                    // against 2.00005 is left alone, while 10.00 against 10.01 is updated. A
                    // mapping whose item row is gone changes nothing.
                    if (have != null && (Math.Abs(Db.D(have, "qty") - qty) > 0.0001 || Math.Abs(Db.D(have, "line_total") - total) > 0.005 || Db.S(have, "kitchen_status") != kitchen))
                    {
                        Db.Exec(c, "UPDATE order_items SET qty = $q, line_total = $lt, kitchen_status = $k WHERE id = $id",
                            ("$q", qty), ("$lt", total), ("$k", kitchen), ("$id", localItemId.Value));
                        changes++;
                    }
                    continue;
                }
                // A line deleted here whose deletion isn't sent yet must not come back
                if (Db.Exists(c, @"SELECT 1 FROM order_item_deletions d JOIN sync_state s ON s.local_table = 'order_item_deletions' AND s.local_id = d.id
                        AND s.status IN ('pending', 'failed') WHERE d.cloud_order_item_id = $c", ("$c", itCloudId))) continue;
                // An existing line with the same idempotency key already stands for this item, so
                // no duplicate is inserted.
                var key = J.Str(it, "idempotency_key");
                if (key != null && Db.Exists(c, "SELECT 1 FROM order_items WHERE idempotency_key = $k", ("$k", key))) continue;
                // The line is inserted under the local tab id, with product 0 when the cloud gives
                // none.
                var newId = Db.Insert(c, @"INSERT INTO order_items (tenant_id, tab_id, idempotency_key, product_id, performed_by, product_name_snapshot, qty,
                        unit_price_snapshot, cost_price_snapshot, is_bucket, is_exchange, bucket_size_snapshot, packaging_cost_snapshot, line_total,
                        kitchen_status, service_slot_label, created_at)
                    VALUES ($t, $tab, $key, $p, $pb, $n, $q, $u, $cost, $b, $x, $bs, $pk, $lt, $k, $sl, $at)",
                    ("$t", tenantId), ("$tab", localTabId.Value), ("$key", key), ("$p", J.Lng(it, "product_id") ?? 0),
                    ("$pb", J.Lng(it, "performed_by")), ("$n", J.Str(it, "product_name_snapshot") ?? ""), ("$q", qty),
                    ("$u", J.Dbl(it, "unit_price_snapshot") ?? 0), ("$cost", J.Dbl(it, "cost_price_snapshot")),
                    ("$b", J.Bool(it, "is_bucket", false) ? 1 : 0), ("$x", J.Bool(it, "is_exchange", false) ? 1 : 0),
                    ("$bs", J.Lng(it, "bucket_size_snapshot")), ("$pk", J.Dbl(it, "packaging_cost_snapshot") ?? 0),
                    ("$lt", total), ("$k", kitchen), ("$sl", J.Str(it, "service_slot_label")), ("$at", J.Str(it, "created_at") ?? Clock.Now()));
                // Marking the new line as synced keeps it out of the push queue.
                MarkSyncedFromCloud(c, "order_items", newId, itCloudId);
                changes++;
            }
        }
        // Only lines with a synced mapping are checked, so lines added here and not yet pushed
        // survive even though the cloud does not list them.
        foreach (var li in Db.Rows(c, @"SELECT oi.id, s.cloud_id FROM order_items oi JOIN sync_state s ON s.local_table = 'order_items' AND s.local_id = oi.id
                AND s.status = 'synced' WHERE oi.tab_id = $t", ("$t", localTabId.Value)))
        {
            var cloudId = Db.LN(li, "cloud_id");
            if (cloudId != null && !cloudIds.Contains(cloudId.Value))
            {
                Db.Exec(c, "DELETE FROM order_items WHERE id = $id", ("$id", Db.L(li, "id")));
                Db.Exec(c, "DELETE FROM sync_state WHERE local_table = 'order_items' AND local_id = $id", ("$id", Db.L(li, "id")));
                changes++;
            }
        }

        // Payments are only added here, never updated. Payments already mapped are skipped, and an
        // exact amount and paid_at match on the same tab is treated as a duplicate.
        if (J.Get(t, "payments") is { } paymentsEl)
        {
            foreach (var p in paymentsEl.EnumerateArray())
            {
                var pCloudId = J.Lng(p, "id") ?? 0;
                if (LocalIdFor(c, "payments", pCloudId) != null) continue;
                var amount = J.Dbl(p, "amount") ?? 0;
                var at = J.Str(p, "paid_at") ?? Clock.Now();
                // Same amount at the same time already here - don't double it
                if (Db.Exists(c, "SELECT 1 FROM payments WHERE tab_id = $t AND amount = $a AND paid_at = $at", ("$t", localTabId.Value), ("$a", amount), ("$at", at))) continue;
                // Missing values fall back to mode cash and recorded_by 0.
                var newId = Db.Insert(c, "INSERT INTO payments (tenant_id, tab_id, amount, mode, reference, paid_at, recorded_by, rider_id) VALUES ($t, $tab, $a, $m, $r, $at, $by, $rd)",
                    ("$t", tenantId), ("$tab", localTabId.Value), ("$a", amount), ("$m", J.Str(p, "mode") ?? "cash"),
                    ("$r", J.Str(p, "reference")), ("$at", at), ("$by", J.Lng(p, "recorded_by") ?? 0), ("$rd", J.Lng(p, "rider_id")));
                MarkSyncedFromCloud(c, "payments", newId, pCloudId);
                changes++;
            }
        }

        // Totals are recalculated inside the same transaction, so they commit together with the
        // merged rows.
        if (changes > 0) Repo.RecalcTabTotals(c, localTabId.Value);
        return changes;
    }

    /// <summary>
    /// True when any pending or failed sync_state row belongs to the tab: the tab itself, its
    /// items, its payments, or tab_updates whose cloud_tab_id equals this tab's cloud id. Queued
    /// item deletions are not checked.
    /// </summary>
    private static bool TabHasPendingRows(SqliteConnection c, long localTabId) => Db.Exists(c, @"SELECT 1 FROM sync_state s WHERE s.status IN ('pending', 'failed') AND (
            (s.local_table = 'tabs' AND s.local_id = $id)
            OR (s.local_table = 'order_items' AND s.local_id IN (SELECT id FROM order_items WHERE tab_id = $id))
            OR (s.local_table = 'payments' AND s.local_id IN (SELECT id FROM payments WHERE tab_id = $id))
            OR (s.local_table = 'tab_updates' AND s.local_id IN (SELECT tu.id FROM tab_updates tu JOIN sync_state ts
                ON ts.local_table = 'tabs' AND ts.local_id = $id AND ts.cloud_id = tu.cloud_tab_id)))", ("$id", localTabId));

    /// <summary>
    /// The children's sync_state rows are deleted first, while their subqueries can still find the
    /// order_items and payments rows. Then the children go, then the tab's mapping and the tab.
    /// </summary>
    private static void DeleteLocalTab(SqliteConnection c, long id)
    {
        Db.Exec(c, "DELETE FROM sync_state WHERE local_table = 'order_items' AND local_id IN (SELECT id FROM order_items WHERE tab_id = $id)", ("$id", id));
        Db.Exec(c, "DELETE FROM sync_state WHERE local_table = 'payments' AND local_id IN (SELECT id FROM payments WHERE tab_id = $id)", ("$id", id));
        Db.Exec(c, "DELETE FROM order_items WHERE tab_id = $id", ("$id", id));
        Db.Exec(c, "DELETE FROM payments WHERE tab_id = $id", ("$id", id));
        Db.Exec(c, "DELETE FROM sync_state WHERE local_table = 'tabs' AND local_id = $id", ("$id", id));
        Db.Exec(c, "DELETE FROM tabs WHERE id = $id", ("$id", id));
    }

    // ---------- licence ----------

    /// <summary>Ask the cloud for a fresh signed licence now (needs internet). Returns the result message.</summary>
    public static async Task<string> RefreshLicenseAsync()
    {
        try
        {
            // Any failure, including a non-JSON body, ends in the connection message. A missing
            // token is passed as an empty string, and AcceptToken's own message is returned.
            var body = await GetAsync(Url("hub_license.php"));
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!J.Bool(root, "ok")) return J.Str(root, "error") ?? "The server refused the licence check.";
            return Licensing.LicenseService.AcceptToken(J.Str(root, "token") ?? "", J.Lng(root, "server_time"));
        }
        catch (Exception)
        {
            return "Couldn't reach the server - check the internet, or type an unlock code.";
        }
    }

    // ---------- background loop ----------

    public static void StartBackground()
    {
        // The previous loop is cancelled first, so repeated starts do not leave two loops running.
        _loop?.Cancel();
        _loop = new CancellationTokenSource();
        var token = _loop.Token;
        _ = Task.Run(async () =>
        {
            // The reference timer starts now, so the first full download happens on the first
            // iteration at or after 15 minutes.
            var lastRef = DateTime.Now;
            while (!token.IsCancellationRequested)
            {
                // AutoSync is checked on every pass. When it is off, the loop only waits.
                if (AppSettings.Current.AutoSync)
                {
                    var fullRef = (DateTime.Now - lastRef).TotalMinutes >= 15; // re-download staff/products occasionally
                    // RunAsync catches its own errors, so a failed run does not stop the loop. If
                    // a run is already in progress, the call returns at once.
                    await RunAsync(fullRef);
                    // The timer resets whether or not the reference pull worked, so the next
                    // attempt waits another 15 minutes.
                    if (fullRef) lastRef = DateTime.Now;
                }
                // The 20 seconds count from the end of each run. A cancellation during the wait is
                // swallowed, and the loop condition then exits.
                try { await Task.Delay(TimeSpan.FromSeconds(20), token); } catch (TaskCanceledException) { }
            }
        }, token);
    }

    /// <summary>Kick off an immediate background sync.</summary>
    public static void Nudge()
    {
        // This is fire-and-forget and skips the reference download. If a run already holds the
        // gate, this call does nothing.
        if (AppSettings.Current.AutoSync)
            _ = Task.Run(() => RunAsync(false));
    }

    public static void StopBackground() => _loop?.Cancel();

    /// <summary>
    /// Shared message for the one-shot calls when the request fails for any reason other than a bad
    /// reply.
    /// </summary>
    public const string NeedsInternet = "This needs the internet - check the connection and try again.";

    /// <summary>
    /// Makes one attempt and queues nothing. A null result means success. An error-status body
    /// usually fails the parse and gives the unexpected-reply message.
    /// </summary>
    private static async Task<string?> PostOnceAsync(string endpoint, JsonObject payload)
    {
        try
        {
            var body = await PostJsonAsync(Url(endpoint), payload.ToJsonString());
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            return J.Bool(r, "ok") ? null : J.Str(r, "error") ?? "Refused by the server.";
        }
        catch (JsonException) { return "Unexpected reply from the server."; }
        catch (Exception e) { Log.Write($"{endpoint}: {e.Message}"); return NeedsInternet; }
    }

    /// <summary>Download a report view - nothing is cached here.</summary>
    public static async Task<(JsonElement? data, string? error)> ReportAsync(string report, string? from = null, string? to = null, long? performedBy = null)
    {
        if (!AppSettings.Current.SetupComplete) return (null, "Not set up yet.");
        // The date and performed_by filters are appended only when given.
        var url = $"{Url("hub_reports.php")}&report={Uri.EscapeDataString(report)}{(from != null ? "&from=" + from : "")}{(to != null ? "&to=" + to : "")}{(performedBy != null ? "&performed_by=" + performedBy : "")}";
        try
        {
            using var doc = JsonDocument.Parse(await GetAsync(url));
            var root = doc.RootElement;
            // Clone is needed because the document is disposed when the using block ends; the
            // clone stays valid for the caller.
            return J.Bool(root, "ok") ? (root.Clone(), null) : (null, J.Str(root, "error") ?? "The server refused the report.");
        }
        catch (JsonException) { return (null, "Unexpected reply from the server."); }
        catch (Exception e) { Log.Write($"report {report}: {e.Message}"); return (null, NeedsInternet); }
    }

    public static async Task<string?> SaveProductAsync(long productId, long performedBy, string name, string type, string? category, string baseUnit,
        double price, double? costPrice, bool trackStock, bool isActive, string? barcode)
    {
        // Each call gets a fresh local_ref built from a 32-digit GUID. cost_price is sent as an
        // invariant-culture string, so the decimal point is always '.', or as an empty string when
        // null.
        var payload = new JsonObject
        {
            ["local_ref"] = $"{AppSettings.Current.TenantSlug}:w:product:{Guid.NewGuid():N}", ["performed_by"] = performedBy,
            ["product_id"] = productId, ["name"] = name, ["type"] = type, ["category"] = category ?? "", ["base_unit"] = baseUnit,
            ["price"] = price, ["cost_price"] = costPrice.HasValue ? costPrice.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
            ["track_stock"] = trackStock ? 1 : 0, ["is_active"] = isActive ? 1 : 0, ["barcode"] = barcode ?? ""
        };
        try
        {
            var body = await PostJsonAsync(Url("hub_product_save.php"), payload.ToJsonString());
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            if (!J.Bool(r, "ok")) return J.Str(r, "error") ?? "The server refused the product.";
            if (J.Get(r, "product") is { } prod)
            {
                // The product row returned by the server is written locally at once, so it shows
                // without waiting for the next reference pull.
                lock (Db.WriteLock) { using var conn = Db.Open(); UpsertProduct(conn, prod); }
                Db.NotifyChanged();
            }
            Log.Write($"product saved: {name}");
            return null;
        }
        catch (JsonException) { return "Unexpected reply from the server."; }
        catch (Exception e) { Log.Write("product save: " + e.Message); return NeedsInternet; }
    }

    public static Task<string?> SaveStockCountAsync(long productId, string countDate, double qty, string? notes, long recordedBy)
    {
        // counted_at is stamped with the local clock when the payload is built, not when the count
        // happened.
        var payload = new JsonObject
        {
            ["local_ref"] = $"{AppSettings.Current.TenantSlug}:w:count:{Guid.NewGuid():N}", ["product_id"] = productId, ["count_date"] = countDate,
            ["qty_counted"] = qty, ["notes"] = notes ?? "", ["recorded_by"] = recordedBy, ["counted_at"] = Clock.Now()
        };
        return PostOnceAsync("hub_stock_count_save.php", payload);
    }

    /// <summary>Stock delivery sent through the import endpoint as a daily_stock row.</summary>
    public static Task<string?> ReceiveStockAsync(long productId, string stockDate, double qty, double? unitCost, string? notes, long recordedBy)
    {
        // qty_base_units is set equal to the entered quantity.
        var payload = new JsonObject
        {
            ["table"] = "daily_stock", ["local_ref"] = $"{AppSettings.Current.TenantSlug}:w:daily_stock:{Guid.NewGuid():N}",
            ["product_id"] = productId, ["stock_date"] = stockDate, ["qty_entered"] = qty, ["qty_base_units"] = qty,
            ["recorded_by"] = recordedBy, ["notes"] = notes ?? "", ["entry_type"] = "delivery"
        };
        // The product is computed in decimal before rounding to 2 places with the default to-even
        // midpoint rule. For example, 1250.5 × 3 gives 3751.50, and 0.125 × 1 gives 0.12.
        if (unitCost != null) { payload["unit_cost"] = unitCost.Value; payload["total_cost"] = Math.Round((decimal)unitCost.Value * (decimal)qty, 2); }
        // Goes through the same import endpoint as pushed rows, but nothing is recorded in
        // sync_state, so a failure is only reported and not retried.
        return PostOnceAsync("hub_import.php", payload);
    }
}
