using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using TacticsGame.Persistence;
using UnityEngine.StandIn;

namespace Tactics.Tests;

[Collection("in-process game")] // one case points the Resources root elsewhere
public class SchemaTests
{
    [Fact]
    public void Migrator_applies_V001_once_and_refuses_a_changed_applied_migration()
    {
        using var db = new TempDb();
        SchemaMigrator.Run(db.Factory); // second start: nothing new to apply

        using (var conn = db.Factory.Create())
        {
            // TempDb's constructor already ran the migrator, so after this second Run the table
            // still holds only version 1.
            Assert.Equal(new[] { 1L }, conn.Query<long>("SELECT version FROM schema_migrations").ToArray());
            var tables = conn.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
            // Subset rather than equality, since sqlite_master also lists schema_migrations and
            // any other table the schema makes.
            Assert.Subset(tables.ToHashSet(), new[] { "players", "persistent_units", "persistent_unit_allocations", "recruit_rolls" }.ToHashSet());
        }

        string v001 = File.ReadAllText(Path.Combine(AppContext.BaseDirectory,
            "Resources", "Persistence", "Migrations", "V001__initial_schema.sqlite.sql"));
        SchemaMigrator.RunInline(db.Factory, new[] { (1, "initial_schema", v001) }); // same text: accepted
        // Appending only an SQL comment still changes the text. The migrator checks it against
        // what it recorded for version 1 and throws with drift in the message.
        var drift = Assert.Throws<InvalidOperationException>(() =>
            SchemaMigrator.RunInline(db.Factory, new[] { (1, "initial_schema", v001 + "\n-- edited\n") }));
        Assert.Contains("drift", drift.Message);
    }

    [Fact]
    public async Task Schema_guards_gold_floor_essence_and_cascades()
    {
        using var db = new TempDb();
        var player = await db.NewPlayerAsync();
        using var conn = db.Factory.Create();
        // Raw SQL reaches the schema's own triggers and keys without the repositories' checks; the
        // unit starts at 10 essence with one allocation row.
        conn.Execute(@"INSERT INTO persistent_units (guid, player_id, name, unit_data_id, total_essence_earned, created_at_utc, updated_at_utc)
                       VALUES ('g1', @p, 'A', 'Vanguard', 10, 'now', 'now')", new { p = player.Value });
        conn.Execute("INSERT INTO persistent_unit_allocations (unit_guid, stat_type, points) VALUES ('g1', 0, 2)");

        var gold = Assert.Throws<SqliteException>(() =>
            conn.Execute("UPDATE players SET gold = -1 WHERE player_id = @p", new { p = player.Value }));
        Assert.Contains("gold balance cannot go negative", gold.Message);
        // Lowering total essence from 10 to 9 is stopped by the database itself.
        var essence = Assert.Throws<SqliteException>(() =>
            conn.Execute("UPDATE persistent_units SET total_essence_earned = 9 WHERE guid = 'g1'"));
        Assert.Contains("PowerScore invariant", essence.Message);
        var orphan = Assert.Throws<SqliteException>(() =>
            conn.Execute("INSERT INTO recruit_rolls (player_id, recruit_token, options_json, rolled_at_utc) VALUES ('p_nobody', 't', '[]', 'now')"));
        Assert.Contains("FOREIGN KEY", orphan.Message);

        // Deleting the player removes the unit and, through it, its allocation row, leaving both
        // tables empty.
        conn.Execute("DELETE FROM players WHERE player_id = @p", new { p = player.Value });
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM persistent_units"));
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM persistent_unit_allocations"));
    }

    [Fact]
    public void Every_connection_of_the_factory_gets_the_pragmas()
    {
        using var db = new TempDb();
        var factory = new PersistenceConfig("sqlite", $"Data Source={Path.Combine(db.Dir, "plain.db")}").CreateConnectionFactory();
        SchemaMigrator.Run(factory);
        using var held = factory.Create();
        using var conn = factory.Create(); // a second connection open at once, as the repositories' may be
        Assert.Equal(new[] { 1L, 1L }, new[] { conn.ExecuteScalar<long>("PRAGMA foreign_keys"), conn.ExecuteScalar<long>("PRAGMA synchronous") });
    }

    [Fact]
    public async Task A_migration_trigger_may_hold_a_case_expression()
    {
        using var db = new TempDb();
        // The trigger body holds a CASE expression and a semicolon before END; the update to 5000
        // failing with too rich shows the whole trigger was created.
        SchemaMigrator.RunInline(db.Factory, new[] { (2, "rich_cap", @"CREATE TRIGGER trg_rich_cap BEFORE UPDATE OF gold ON players
            BEGIN SELECT CASE WHEN NEW.gold > 1000 THEN RAISE(ABORT, 'too rich') END; END;") });
        var player = await db.NewPlayerAsync();
        using var conn = db.Factory.Create();
        var e = Assert.Throws<SqliteException>(() => conn.Execute("UPDATE players SET gold = 5000 WHERE player_id = @p", new { p = player.Value }));
        Assert.Contains("too rich", e.Message);
    }

    [Fact]
    public void Two_migration_files_of_one_version_are_refused()
    {
        using var db = new TempDb();
        // Keeps the current root for the finally block, then puts two files with the same version
        // V001 in a fresh Resources folder.
        string root = Engine.ResourcesRoot, dir = Path.Combine(db.Dir, "Resources", SchemaMigrator.ResourcesFolder);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "V001__a.sqlite.sql"), "CREATE TABLE a (x INTEGER);");
        File.WriteAllText(Path.Combine(dir, "V001__b.sqlite.sql"), "CREATE TABLE b (x INTEGER);");
        Engine.ResourcesRoot = Path.Combine(db.Dir, "Resources");
        try
        {
            var factory = new PersistenceConfig("sqlite", $"Data Source={Path.Combine(db.Dir, "dup.db")}").CreateConnectionFactory();
            // The migrator reads the files under the redirected root and refuses the duplicate
            // version, naming V001.
            Assert.Contains("V001", Assert.Throws<InvalidOperationException>(() => SchemaMigrator.Run(factory)).Message);
        }
        finally { Engine.ResourcesRoot = root; }
    }
}
