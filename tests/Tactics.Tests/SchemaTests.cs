using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using TacticsGame.Persistence;

namespace Tactics.Tests;

public class SchemaTests
{
    [Fact]
    public void Migrator_applies_V001_once_and_refuses_a_changed_applied_migration()
    {
        using var db = new TempDb();
        SchemaMigrator.Run(db.Factory); // second start: nothing new to apply

        using (var conn = db.Factory.Create())
        {
            Assert.Equal(new[] { 1L }, conn.Query<long>("SELECT version FROM schema_migrations").ToArray());
            var tables = conn.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
            Assert.Subset(tables.ToHashSet(), new[] { "players", "persistent_units", "persistent_unit_allocations", "recruit_rolls" }.ToHashSet());
        }

        string v001 = File.ReadAllText(Path.Combine(AppContext.BaseDirectory,
            "Resources", "Persistence", "Migrations", "V001__initial_schema.sqlite.sql"));
        SchemaMigrator.RunInline(db.Factory, new[] { (1, "initial_schema", v001) }); // same text: accepted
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
        conn.Execute(@"INSERT INTO persistent_units (guid, player_id, name, unit_data_id, total_essence_earned, created_at_utc, updated_at_utc)
                       VALUES ('g1', @p, 'A', 'Vanguard', 10, 'now', 'now')", new { p = player.Value });
        conn.Execute("INSERT INTO persistent_unit_allocations (unit_guid, stat_type, points) VALUES ('g1', 0, 2)");

        var gold = Assert.Throws<SqliteException>(() =>
            conn.Execute("UPDATE players SET gold = -1 WHERE player_id = @p", new { p = player.Value }));
        Assert.Contains("gold balance cannot go negative", gold.Message);
        var essence = Assert.Throws<SqliteException>(() =>
            conn.Execute("UPDATE persistent_units SET total_essence_earned = 9 WHERE guid = 'g1'"));
        Assert.Contains("PowerScore invariant", essence.Message);
        var orphan = Assert.Throws<SqliteException>(() =>
            conn.Execute("INSERT INTO recruit_rolls (player_id, recruit_token, options_json, rolled_at_utc) VALUES ('p_nobody', 't', '[]', 'now')"));
        Assert.Contains("FOREIGN KEY", orphan.Message);

        conn.Execute("DELETE FROM players WHERE player_id = @p", new { p = player.Value });
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM persistent_units"));
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM persistent_unit_allocations"));
    }
}
