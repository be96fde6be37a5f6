/*
 * Checks the schema version Db.Init leaves in the SQLite file: a fresh file is at
 * Db.SchemaVersion, DeleteAll empties the rows but keeps that version, and an older file is
 * stepped up with its rows kept.
 */
using Obremex.Core.Data;

namespace Obremex.Core.Tests;

public class DatabaseTests : TillTest
{
    /// <summary>
    /// Reads SQLite's user_version header field, the number the schema steps are counted by.
    /// </summary>
    private static long Version()
    {
        using var c = Db.Open();
        return (long)Db.Scalar(c, "PRAGMA user_version")!;
    }

    [Fact]
    public void Init_creates_the_schema_and_DeleteAll_starts_again_empty()
    {
        Assert.Equal(Db.SchemaVersion, Version());
        SeedReference();
        Repo.OpenTab(1, "4", 2, false, null);

        Db.DeleteAll();

        Assert.Null(Repo.Tenant());
        Assert.Empty(Repo.OpenTabs());
        Assert.Equal(Db.SchemaVersion, Version());
    }

    [Fact]
    public void Init_upgrades_a_version_1_file_step_by_step_and_keeps_its_rows()
    {
        // Back to a version-1 file: without what steps 2 to 4 add, with one tab in it.
        using (var c = Db.Open())
            Db.Exec(c, @"DROP TABLE tab_waiters; DROP TABLE tab_washers;
                ALTER TABLE tabs DROP COLUMN tagged_waiter_id; ALTER TABLE tabs DROP COLUMN tagged_washer_id;
                ALTER TABLE tab_updates DROP COLUMN tagged_waiter_id; ALTER TABLE tab_updates DROP COLUMN tagged_washer_id;
                ALTER TABLE products DROP COLUMN is_ingredient;
                ALTER TABLE tenants DROP COLUMN momo_details; ALTER TABLE tenants DROP COLUMN airtel_details;
                INSERT INTO tabs (tenant_id, table_number, opened_at) VALUES (1, '3', '2026-01-01 10:00:00');
                PRAGMA user_version = 1;");

        // Init sees user_version 1 and runs the later steps, putting back the tables and columns
        // dropped above.
        Db.Init();

        Assert.Equal(4, Version());
        var tab = Assert.Single(Repo.OpenTabs());
        // Writing and reading a tagged washer shows the dropped column is back, on the tab kept
        // from the version-1 file.
        Repo.SetTaggedWasher(tab.Id, 5);
        Assert.Equal(5, Repo.TaggedWasher(tab.Id));
        Assert.Empty(Repo.TabWaiters());
        Assert.Empty(Repo.Products());
    }
}
