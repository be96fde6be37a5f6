// Stand-in for the hub, the business's online admin panel that src/Sync talks to. The real one
// can't be had here, so this small server keeps one business in memory, loaded from seed.json,
// and answers the hub_*.php requests in the shapes SyncService reads. It never issues a licence.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Obremex.Hub;

public static class HubServer
{
    /// <summary>The stand-in on the addresses that args give (--urls).</summary>
    public static WebApplication Build(string[] args, HubData hub)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Map("/{endpoint}", async (string endpoint, HttpRequest req) =>
        {
            var body = req.HasJsonContentType() ? (await JsonNode.ParseAsync(req.Body))?.AsObject() : null;
            JsonObject answer;
            lock (hub) answer = hub.Handle(endpoint, req.Query, body ?? []);
            return Results.Text(answer.ToJsonString(), "application/json");
        });
        return app;
    }
}

/// <summary>What the hub holds for its one business, and how each endpoint changes it.</summary>
public sealed class HubData
{
    private readonly JsonObject _seed;
    private string? _secret;
    private long _nextId = 1000;
    private readonly Dictionary<string, long> _refs = [];

    /// <summary>The rows tills send through hub_import.php, by table.</summary>
    public readonly Dictionary<string, List<JsonObject>> Rows;
    public readonly List<JsonObject> Products, StockCounts = [];

    private HubData(JsonObject seed)
    {
        _seed = seed;
        Products = List(seed["products"]);
        Rows = new()
        {
            ["customers"] = List(seed["customers"]), ["tabs"] = [], ["order_items"] = [], ["payments"] = [], ["daily_stock"] = [],
        };
    }

    public static HubData FromSeed() =>
        new(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject());

    private string Slug => Text(_seed["tenant"]!["slug"])!;

    public JsonObject Handle(string endpoint, IQueryCollection query, JsonObject body)
    {
        if (endpoint == "hub_pair.php") return Pair(query["biz"], query["code"]);
        if (query["biz"] != Slug || _secret is null || query["secret"] != _secret) return Refuse("Unknown business or wrong secret.");
        return endpoint switch
        {
            "hub_export.php" => Export(),
            "hub_import.php" => Import(body),
            "hub_order_item_delete.php" => DeleteItem(body),
            "hub_tab_update.php" => UpdateTab(body),
            "hub_tabs_sync.php" => TabsSync(body),
            "hub_license.php" => Refuse("This hub issues no licence."),
            "hub_reports.php" => Report(query),
            "hub_product_save.php" => SaveProduct(body),
            "hub_stock_count_save.php" => SaveStockCount(body),
            _ => Refuse("Unknown endpoint."),
        };
    }

    private JsonObject Pair(string? biz, string? code)
    {
        if (biz != Slug || code != Text(_seed["pairing_code"])) return Refuse("Wrong business or pairing code.");
        // The secret is the business's: made at the first pairing, then handed to every till.
        _secret ??= Guid.NewGuid().ToString("N");
        return new() { ["ok"] = true, ["secret"] = _secret };
    }

    private JsonObject Export()
    {
        var o = new JsonObject { ["ok"] = true };
        foreach (var key in new[] { "tenant", "business_settings", "users", "tab_waiters", "tab_washers" }) o[key] = _seed[key]?.DeepClone();
        o["products"] = Array(Products);
        o["customers"] = Array(Rows["customers"]);
        o["server_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return o;
    }

    private JsonObject Import(JsonObject b)
    {
        var table = Text(b["table"]);
        if (table is null || !Rows.TryGetValue(table, out var rows)) return Refuse("Unknown table.");
        var localRef = Text(b["local_ref"]);
        if (localRef is not null && _refs.TryGetValue(localRef, out var seen)) return new() { ["ok"] = true, ["cloud_id"] = seen };
        if (table is "order_items" or "payments" && Find(Rows["tabs"], b["tab_id"]) is null) return Refuse("Unknown tab.");
        if (table == "daily_stock" && Find(Products, b["product_id"]) is null) return Refuse("Unknown product.");
        var row = b.DeepClone().AsObject();
        row.Remove("table");
        row.Remove("local_ref");
        row["id"] = ++_nextId;
        rows.Add(row);
        if (localRef is not null) _refs[localRef] = _nextId;
        return new() { ["ok"] = true, ["cloud_id"] = _nextId };
    }

    private JsonObject DeleteItem(JsonObject b)
    {
        if (Find(Rows["order_items"], b["order_item_id"]) is not { } item) return Refuse("Unknown order item.");
        Rows["order_items"].Remove(item);
        return new() { ["ok"] = true };
    }

    private static readonly string[] TabUpdateFields = ["status", "closed_at", "credit_due_at", "credit_settled_at", "complimentary_reason",
        "complimentary_by", "discount_type", "discount_value", "discount_reason", "discount_by", "tagged_waiter_id", "tagged_washer_id"];

    private JsonObject UpdateTab(JsonObject b)
    {
        if (Find(Rows["tabs"], b["tab_id"]) is not { } tab) return Refuse("Unknown tab.");
        foreach (var f in TabUpdateFields)
            if (b.ContainsKey(f)) tab[f] = b[f]?.DeepClone();
        return new() { ["ok"] = true };
    }

    private JsonObject TabsSync(JsonObject b)
    {
        var open = Rows["tabs"].Where(t => Text(t["status"]) == "open").ToList();
        var known = b["known"]?.AsArray().Select(Num) ?? [];
        var tabs = new JsonArray();
        foreach (var t in open)
        {
            var copy = t.DeepClone().AsObject();
            copy["items"] = Array(Rows["order_items"].Where(i => Num(i["tab_id"]) == Num(t["id"])));
            copy["payments"] = Array(Rows["payments"].Where(p => Num(p["tab_id"]) == Num(t["id"])));
            tabs.Add(copy);
        }
        return new()
        {
            ["ok"] = true,
            ["missing"] = new JsonArray([.. known.Where(id => !open.Any(t => Num(t["id"]) == id)).Select(id => (JsonNode)id)]),
            ["tabs"] = tabs,
            ["pending_online_orders"] = Rows["tabs"].Count(t => Text(t["status"]) == "pending"),
        };
    }

    /// <summary>Sales from the tabs closed and the payments taken between two dates, by one user when asked.</summary>
    private JsonObject Report(IQueryCollection q)
    {
        if (q["report"] != "sales") return Refuse("Unknown report.");
        string from = q["from"].FirstOrDefault() ?? "", to = q["to"].FirstOrDefault() ?? "9999-12-31";
        long? by = long.TryParse(q["performed_by"], out var u) ? u : null;
        bool InRange(JsonNode? at) => Text(at) is { Length: >= 10 } s && string.CompareOrdinal(s[..10], from) >= 0 && string.CompareOrdinal(s[..10], to) <= 0;
        var tabs = Rows["tabs"].Where(t => Text(t["status"]) == "closed" && InRange(t["closed_at"]) && (by is null || Num(t["waiter_id"]) == by)).ToList();
        var pays = Rows["payments"].Where(p => InRange(p["paid_at"]) && (by is null || Num(p["recorded_by"]) == by)).ToList();
        var byMode = new JsonObject();
        foreach (var g in pays.GroupBy(p => Text(p["mode"]) ?? "cash")) byMode[g.Key] = g.Sum(p => Dbl(p["amount"]));
        return new()
        {
            ["ok"] = true, ["report"] = "sales", ["from"] = from, ["to"] = to,
            ["tabs_closed"] = tabs.Count, ["tabs_total"] = tabs.Sum(t => Dbl(t["total_amount"])),
            ["payments_count"] = pays.Count, ["payments_total"] = pays.Sum(p => Dbl(p["amount"])), ["by_mode"] = byMode,
        };
    }

    private JsonObject SaveProduct(JsonObject b)
    {
        var name = Text(b["name"])?.Trim();
        if (string.IsNullOrEmpty(name)) return Refuse("A product needs a name.");
        JsonObject p;
        if (Num(b["product_id"]) == 0)
        {
            p = new() { ["id"] = ++_nextId, ["tenant_id"] = _seed["tenant"]!["id"]!.DeepClone() };
            Products.Add(p);
        }
        else if (Find(Products, b["product_id"]) is { } found) p = found;
        else return Refuse("Unknown product.");
        p["name"] = name;
        foreach (var f in new[] { "type", "category", "base_unit", "price", "cost_price", "track_stock", "is_active", "barcode" })
            p[f] = Text(b[f]) is { Length: > 0 } ? b[f]!.DeepClone() : null;   // PHP stores an empty field as NULL
        return new() { ["ok"] = true, ["product"] = p.DeepClone() };
    }

    private JsonObject SaveStockCount(JsonObject b)
    {
        if (Find(Products, b["product_id"]) is null) return Refuse("Unknown product.");
        var row = b.DeepClone().AsObject();
        row["id"] = ++_nextId;
        StockCounts.Add(row);
        return new() { ["ok"] = true };
    }

    private static JsonObject Refuse(string error) => new() { ["ok"] = false, ["error"] = error };

    private static JsonObject? Find(List<JsonObject> rows, JsonNode? id) => rows.FirstOrDefault(r => Num(r["id"]) == Num(id) && Num(id) != 0);

    private static List<JsonObject> List(JsonNode? array) => array?.AsArray().Select(n => n!.DeepClone().AsObject()).ToList() ?? [];

    private static JsonArray Array(IEnumerable<JsonObject> rows) => new([.. rows.Select(r => (JsonNode)r.DeepClone())]);

    // Tills send numbers as JSON numbers or as text, as a PHP server would take them.
    private static string? Text(JsonNode? n) => n?.ToString();
    private static double Dbl(JsonNode? n) => double.TryParse(Text(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    private static long Num(JsonNode? n) => (long)Dbl(n);
}
