using Microsoft.Data.Sqlite;
using Obremex.Core.Data;

// The library keeps its data folder, settings and database in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obremex.Core.Tests;

/// <summary>Each test gets a new data folder under the temp folder, with an empty database.</summary>
public abstract class TillTest : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "obremex-test-" + Guid.NewGuid().ToString("N"));

    protected TillTest()
    {
        AppPaths.Folder = _folder;
        Db.Init();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    protected static Product P(long id) => Repo.Product(id)!;

    /// <summary>The rows a download from the hub would bring: the business, its staff and products.</summary>
    protected static void SeedReference()
    {
        static string Hash(string s) => BCrypt.Net.BCrypt.HashPassword(s, 4);
        using var c = Db.Open();
        Db.Exec(c, "INSERT INTO tenants (id, name, slug, momo_details) VALUES (1, 'Test Bar', 'test-bar', '0772 123456')");
        foreach (var (id, name, role, pin, password, active) in new[]
        {
            (1L, "Grace", "manager", Hash("1234"), Hash("boss-pass"), 1),
            (2L, "Peter", "waiter", "$2y$" + Hash("1111")[4..], Hash("peter-pass"), 1),   // as PHP writes it
            (3L, "Ann", "waiter", Hash("2222"), Hash("ann-pass"), 1),
            (4L, "Sam", "waiter", Hash("3333"), Hash("sam-pass"), 0),
        })
            Db.Exec(c, "INSERT INTO users (id, tenant_id, name, username, password_hash, pin_hash, role, is_active) VALUES ($id, 1, $n, $u, $p, $pin, $r, $a)",
                ("$id", id), ("$n", name), ("$u", name.ToLowerInvariant()), ("$p", password), ("$pin", pin), ("$r", role), ("$a", active));
        Db.Exec(c, @"INSERT INTO products (id, tenant_id, name, type, price, cost_price, packaging_cost, is_bucket_eligible, bucket_size, bucket_price,
                is_refillable, refill_price, barcode) VALUES
            (101, 1, 'Pilsner 500ml', 'drink', 5000, 3500, 0, 0, NULL, NULL, 0, NULL, '6001234500017'),
            (102, 1, 'Lager 500ml', 'drink', 4500, 3000, 0, 1, 5, 20000, 0, NULL, NULL),
            (103, 1, 'Soda 300ml', 'drink', 2000, 1200, 0, 0, NULL, NULL, 1, 1500, NULL),
            (104, 1, 'Chicken and chips', 'food', 15000, 8000, 1000, 0, NULL, NULL, 0, NULL, NULL)");
    }
}
