using Microsoft.Data.Sqlite;

namespace Obremex.Core.Data;

/// <summary>
/// Immutable tenant settings; the fields line up with the tenants table columns built by CreateV1,
/// plus MomoDetails and AirtelDetails, which AddV4 adds.
/// </summary>
public sealed record Tenant(
    long Id, string Name, string Slug, string Currency, string Country,
    string? Tagline, string? Address, string? Phone,
    bool HasShop, bool HasBar, bool HasKitchen,
    bool RemoveNeedsApproval, bool TabProductSearch, bool CashAdvanceOn, int AskQtyPrice,
    string? MomoDetails, string? AirtelDetails
)
{
}

public static class Db
{
    /// <summary>
    /// Init writes this value to user_version after the steps run, so raising it needs a matching
    /// AddVn call in Init, or the new number is stamped with no schema change behind it.
    /// </summary>
    public const int SchemaVersion = 4;

    /// <summary>
    /// Handlers run synchronously on the thread that calls NotifyChanged, which does nothing when
    /// there are no subscribers.
    /// </summary>
    public static event Action? Changed;
    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Built fresh on each read, so every connection uses a shared cache, a 30-second default
    /// command timeout, and ReadWriteCreate, which creates the file if it is absent.
    /// </summary>
    public static string ConnectionString => new SqliteConnectionStringBuilder { DataSource = AppPaths.Database, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared, DefaultTimeout = 30 }.ToString();
    /// <summary>
    /// Only Init and DeleteAll take this lock; it orders threads in this process and sits apart
    /// from SQLite's own file locking.
    /// </summary>
    public static readonly object WriteLock = new();

    public static SqliteConnection Open()
    {
        // The caller owns the returned open connection and must dispose it.
        var c = new SqliteConnection(ConnectionString); c.Open();
        using var cmd = c.CreateCommand();
        // foreign_keys and busy_timeout are per-connection settings, so they are set on every
        // open; busy_timeout makes a locked database wait up to 30000 ms before failing.
        cmd.CommandText = "PRAGMA journal_mode = WAL; PRAGMA foreign_keys = OFF; PRAGMA busy_timeout = 30000;";
        cmd.ExecuteNonQuery();
        return c;
    }

    public static void Init()
    {
        AppPaths.Ensure();
        lock (WriteLock)
        {
            using var c = Open();
            // A new file reports version 0, so every step runs; Scalar turns DBNull into null, and
            // the fallback covers that case.
            var v = Convert.ToInt64(Scalar(c, "PRAGMA user_version") ?? 0L);
            // Steps run oldest first because later ones alter tables made earlier; for example, a
            // database at version 2 runs only AddV3 and AddV4 and is then stamped 4.
            if (v < 1) CreateV1(c);
            if (v < 2) AddV2(c);
            if (v < 3) AddV3(c);
            if (v < 4) AddV4(c);
            // The stamp comes only after every step has succeeded, so an exception in a step
            // leaves the old version in place.
            Exec(c, "PRAGMA user_version = " + SchemaVersion);
        }
    }
    static void AddV2(SqliteConnection c)
    {
        // Adds the waiter table and a nullable tagged_waiter_id column to both tabs and
        // tab_updates.
        Exec(c, @"
CREATE TABLE IF NOT EXISTS tab_waiters (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
ALTER TABLE tabs ADD COLUMN tagged_waiter_id INTEGER;
ALTER TABLE tab_updates ADD COLUMN tagged_waiter_id INTEGER;");
    }

    static void AddV3(SqliteConnection c)
    {
        // Since the new column is NOT NULL, the DEFAULT 0 fills it in for rows that already exist.
        Exec(c, "ALTER TABLE products ADD COLUMN is_ingredient INTEGER NOT NULL DEFAULT 0");
    }

    static void AddV4(SqliteConnection c)
    {
        // Adds the washer table and its tag columns alongside the waiter ones, and two nullable
        // payment-detail text columns to tenants.
        Exec(c, @"
CREATE TABLE IF NOT EXISTS tab_washers (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
ALTER TABLE tabs ADD COLUMN tagged_washer_id INTEGER;
ALTER TABLE tab_updates ADD COLUMN tagged_washer_id INTEGER;
ALTER TABLE tenants ADD COLUMN momo_details TEXT;
ALTER TABLE tenants ADD COLUMN airtel_details TEXT;");
    }

    public static void DeleteAll()
    {
        lock (WriteLock)
        {
            // Clearing the pools closes pooled connections that would otherwise keep the files
            // open while they are deleted.
            SqliteConnection.ClearAllPools();
            // The -wal and -shm side files are deleted too, so pages from the old database are not
            // carried into the new one.
            foreach (var f in new[] { AppPaths.Database, AppPaths.Database + "-wal", AppPaths.Database + "-shm" }) if (File.Exists(f)) File.Delete(f);
        }
        // Runs after the lock is released; Init takes the lock again itself and rebuilds the
        // schema from version 0.
        Init();
    }

    static void CreateV1(SqliteConnection c)
    {
        // Every statement uses IF NOT EXISTS, so tables or indexes that already exist are left
        // untouched.
        Exec(c, """
CREATE TABLE IF NOT EXISTS tenants (
    id INTEGER PRIMARY KEY, name TEXT NOT NULL, slug TEXT NOT NULL,
    currency_code TEXT NOT NULL DEFAULT 'UGX', country_code TEXT NOT NULL DEFAULT 'UG',
    tagline TEXT, address TEXT, phone TEXT, logo_url TEXT,
    has_shop INTEGER NOT NULL DEFAULT 0, has_bar INTEGER NOT NULL DEFAULT 0, has_kitchen INTEGER NOT NULL DEFAULT 1,
    day_cutoff TEXT NOT NULL DEFAULT '06:00:00',
    remove_needs_approval INTEGER NOT NULL DEFAULT 1, tab_product_search INTEGER NOT NULL DEFAULT 1,
    cash_advance_on INTEGER NOT NULL DEFAULT 1, ask_qty_price INTEGER NOT NULL DEFAULT -1
);
CREATE TABLE IF NOT EXISTS users (
    id INTEGER PRIMARY KEY, tenant_id INTEGER NOT NULL, name TEXT NOT NULL, username TEXT NOT NULL,
    password_hash TEXT NOT NULL, pin_hash TEXT, role TEXT NOT NULL, is_active INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS products (
    id INTEGER PRIMARY KEY, tenant_id INTEGER NOT NULL, name TEXT NOT NULL, type TEXT NOT NULL, category TEXT,
    price REAL NOT NULL, cost_price REAL, packaging_cost REAL NOT NULL DEFAULT 0,
    is_bucket_eligible INTEGER NOT NULL DEFAULT 0, bucket_size INTEGER, bucket_price REAL, bucket_group TEXT,
    is_refillable INTEGER NOT NULL DEFAULT 0, refill_price REAL, is_active INTEGER NOT NULL DEFAULT 1,
    image_url TEXT, barcode TEXT, track_stock INTEGER NOT NULL DEFAULT 0, base_unit TEXT
);
CREATE TABLE IF NOT EXISTS customers (
    id INTEGER PRIMARY KEY AUTOINCREMENT, tenant_id INTEGER NOT NULL, name TEXT, phone TEXT,
    table_number TEXT, notes TEXT, created_at TEXT
);
CREATE TABLE IF NOT EXISTS tabs (
    id INTEGER PRIMARY KEY AUTOINCREMENT, tenant_id INTEGER NOT NULL, source TEXT NOT NULL DEFAULT 'staff',
    requested_payment_mode TEXT, customer_id INTEGER, table_number TEXT, waiter_id INTEGER,
    status TEXT NOT NULL DEFAULT 'open', opened_at TEXT NOT NULL, closed_at TEXT,
    is_takeaway INTEGER NOT NULL DEFAULT 0, rider_cost REAL NOT NULL DEFAULT 0,
    subtotal REAL NOT NULL DEFAULT 0, packaging_total REAL NOT NULL DEFAULT 0, total_amount REAL NOT NULL DEFAULT 0,
    credit_due_at TEXT, credit_settled_at TEXT, notes TEXT, receipt_token TEXT,
    complimentary_reason TEXT, complimentary_by INTEGER,
    discount_type TEXT, discount_value REAL, discount_reason TEXT, discount_by INTEGER, discount_amount REAL NOT NULL DEFAULT 0,
    bill_printed_at TEXT
);
CREATE INDEX IF NOT EXISTS idx_tabs_status ON tabs(status);
CREATE TABLE IF NOT EXISTS order_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT, tenant_id INTEGER NOT NULL, tab_id INTEGER NOT NULL,
    idempotency_key TEXT, product_id INTEGER NOT NULL, performed_by INTEGER, product_name_snapshot TEXT NOT NULL,
    qty REAL NOT NULL, unit_price_snapshot REAL NOT NULL, cost_price_snapshot REAL,
    is_bucket INTEGER NOT NULL DEFAULT 0, is_exchange INTEGER NOT NULL DEFAULT 0, bucket_size_snapshot INTEGER,
    packaging_cost_snapshot REAL NOT NULL DEFAULT 0, line_total REAL NOT NULL,
    kitchen_status TEXT NOT NULL DEFAULT 'pending', service_slot_label TEXT, service_returned_at TEXT,
    created_at TEXT NOT NULL, added_by INTEGER
);
CREATE INDEX IF NOT EXISTS idx_items_tab ON order_items(tab_id);
CREATE TABLE IF NOT EXISTS payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT, tenant_id INTEGER NOT NULL, tab_id INTEGER, amount REAL NOT NULL,
    mode TEXT NOT NULL, reference TEXT, paid_at TEXT NOT NULL, recorded_by INTEGER NOT NULL, rider_id INTEGER
);
CREATE INDEX IF NOT EXISTS idx_payments_tab ON payments(tab_id);
CREATE TABLE IF NOT EXISTS sync_state (
    id INTEGER PRIMARY KEY AUTOINCREMENT, local_table TEXT NOT NULL, local_id INTEGER NOT NULL, cloud_id INTEGER,
    status TEXT NOT NULL DEFAULT 'pending', last_error TEXT, synced_at TEXT, UNIQUE(local_table, local_id)
);
CREATE INDEX IF NOT EXISTS idx_sync_cloud ON sync_state(local_table, cloud_id);
CREATE TABLE IF NOT EXISTS sync_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT, ran_at TEXT NOT NULL, synced_count INTEGER NOT NULL DEFAULT 0, failed_count INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS device_info (install_id TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS order_item_deletions (
    id INTEGER PRIMARY KEY AUTOINCREMENT, tenant_id INTEGER NOT NULL, cloud_order_item_id INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS tab_updates (
    id INTEGER PRIMARY KEY AUTOINCREMENT, tenant_id INTEGER NOT NULL, cloud_tab_id INTEGER NOT NULL, status TEXT NOT NULL,
    closed_at TEXT, credit_due_at TEXT, credit_settled_at TEXT, complimentary_reason TEXT, complimentary_by INTEGER,
    discount_type TEXT, discount_value REAL, discount_reason TEXT, discount_by INTEGER
);
""");
        // COUNT(*) comes back as a long, and the insert happens only when the table is empty, so
        // the install id is set once; it is "w" plus the first 10 hex digits of a dash-free GUID,
        // 11 characters in all.
        if (Scalar(c, "SELECT COUNT(*) FROM device_info") is long n && n == 0)
            Exec(c, "INSERT INTO device_info (install_id) VALUES ($id)", ("$id", "w" + Guid.NewGuid().ToString("N")[..10]));
    }

    // -- helpers --
    public static void Exec(SqliteConnection c, string sql, params (string, object?)[] args)
    { using var cmd = Cmd(c, sql, args); cmd.ExecuteNonQuery(); }

    /// <summary>
    /// last_insert_rowid() runs in the same command on the same connection, so it returns the rowid
    /// this INSERT created; the INSERT yields no result set, so ExecuteScalar reads the SELECT.
    /// </summary>
    public static long Insert(SqliteConnection c, string sql, params (string, object?)[] args)
    { using var cmd = Cmd(c, sql + "; SELECT last_insert_rowid();", args); return (long)cmd.ExecuteScalar()!; }

    /// <summary>
    /// Returns null both when no row comes back and when the first column is NULL.
    /// </summary>
    public static object? Scalar(SqliteConnection c, string sql, params (string, object?)[] args)
    { using var cmd = Cmd(c, sql, args); var v = cmd.ExecuteScalar(); return v is DBNull ? null : v; }

    /// <summary>
    /// The whole result is read into memory at once, with each row keyed by column name.
    /// </summary>
    public static List<Dictionary<string, object?>> Rows(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(c, sql, args); using var r = cmd.ExecuteReader();
        var list = new List<Dictionary<string, object?>>();
        while (r.Read())
        {
            // The ordinal comparer makes keys case-sensitive, so accessors must use the exact
            // column name or alias; if two columns share a name, the later one overwrites the
            // earlier.
            var d = new Dictionary<string, object?>(StringComparer.Ordinal);
            for (int i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Reads every row and keeps the first, or returns null when there are none.
    /// </summary>
    public static Dictionary<string, object?>? Row(SqliteConnection c, string sql, params (string, object?)[] args)
        => Rows(c, sql, args).FirstOrDefault();

    /// <summary>
    /// Tests only that the first value is non-null, so a row whose first column is NULL counts as
    /// absent, while a COUNT(*) query always counts as present, even when it returns 0.
    /// </summary>
    public static bool Exists(SqliteConnection c, string sql, params (string, object?)[] args) => Scalar(c, sql, args) is not null;

    /// <summary>
    /// A null value is bound as DBNull, and the caller must dispose the returned command.
    /// </summary>
    public static SqliteCommand Cmd(SqliteConnection c, string sql, (string, object?)[] args)
    {
        var cmd = c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }

    // Dictionary accessors treat NULL as the type's neutral value.
    public static long L(this Dictionary<string, object?> r, string k) => r[k] is null ? 0L : Convert.ToInt64(r[k]);
    /// <summary>
    /// L and D index the dictionary directly and throw KeyNotFoundException for a missing key,
    /// while LN, DN, S and B return null or false instead.
    /// </summary>
    public static long? LN(this Dictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) && v is not null ? Convert.ToInt64(v) : null;
    public static double D(this Dictionary<string, object?> r, string k) => r[k] is null ? 0 : Convert.ToDouble(r[k]);
    public static double? DN(this Dictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) && v is not null ? Convert.ToDouble(v) : null;
    /// <summary>
    /// Values are turned into text with ToString, so a REAL column is formatted using the current
    /// culture.
    /// </summary>
    public static string? S(this Dictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) ? v?.ToString() : null;
    /// <summary>
    /// True only when the key is present, non-null and converts to a nonzero integer.
    /// </summary>
    public static bool B(this Dictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) && v is not null && Convert.ToInt64(v) != 0;
}
