/*
 * Tests the SQLite roster repository: upserting a unit and its stat allocations, prestige, the
 * post-battle save, and the refusals it raises as typed exceptions. Units come from TempDb.Unit, a
 * Vanguard at 20 health with the given level, essence and allocations. Each test uses a fresh
 * database and player.
 */
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TacticsGame.Battle;
using TacticsGame.Persistence;
using TacticsGame.Roster;

namespace Tactics.Tests;

public class RosterRepositoryTests
{
    [Fact]
    public async Task Upsert_inserts_then_updates_the_unit_and_its_allocations()
    {
        using var db = new TempDb();
        var player = await db.NewPlayerAsync();
        var unit = TempDb.Unit(level: 2, essence: 6, (StatType.Str, 2), (StatType.Hp, 1), (StatType.Dex, 0));
        await db.Roster.UpsertUnitAsync(player, unit);

        var stored = Assert.Single(await db.Roster.GetRosterAsync(player));
        Assert.Equal((unit.Name, 2, 6, 20f), (stored.Name, stored.Level, stored.TotalEssenceEarned, stored.CurrentHealth));
        Assert.Equal(2, stored.EssencePointsSpent.Count); // points of 0 are not stored
        Assert.Equal(2, stored.PointsIn(StatType.Str));

        unit.Level = 3;
        unit.TotalEssenceEarned = 12;
        // Replacing the allocations with Res alone checks that the upsert also removes the Str and
        // Hp rows stored before, rather than only adding rows.
        unit.EssencePointsSpent = new() { [StatType.Res] = 4 };
        await db.Roster.UpsertUnitAsync(player, unit);
        stored = await db.Roster.GetUnitAsync(player, unit.Guid);
        Assert.Equal((3, 12), (stored.Level, stored.TotalEssenceEarned));
        Assert.Equal(StatType.Res, Assert.Single(stored.EssencePointsSpent).Key);
    }

    [Fact]
    public async Task Prestige_resets_a_living_level_10_unit_and_seeds_its_essence()
    {
        using var db = new TempDb();
        var player = await db.NewPlayerAsync();
        var veteran = TempDb.Unit(level: 10, essence: 54, (StatType.Str, 5));
        var young = TempDb.Unit(level: 9, essence: 48);
        var dead = TempDb.Unit(level: 10, essence: 54);
        dead.IsAlive = false;
        await db.Roster.UpsertUnitsBatchAsync(player, new[] { veteran, young, dead });

        int seed = UnitPower.PrestigeSeed(1);
        Assert.True(await db.Roster.ApplyPrestigeAsync(player, veteran.Guid, seed, 25f));
        // Prestige is refused, returning false, for a unit below level 10 and for a dead unit even
        // at level 10.
        Assert.False(await db.Roster.ApplyPrestigeAsync(player, young.Guid, seed, 25f));
        Assert.False(await db.Roster.ApplyPrestigeAsync(player, dead.Guid, seed, 25f));

        var p = await db.Roster.GetUnitAsync(player, veteran.Guid);
        // Prestige sets level 1, XP 0 and the passed health of 25. It adds the seed to total
        // essence (54 + seed), makes the seed the unspent essence, raises the prestige count to 1
        // and clears the allocations.
        Assert.Equal((1, 0, 25f, 54 + seed, seed, 1), (p.Level, p.CurrentXP, p.CurrentHealth, p.TotalEssenceEarned, p.EssenceUnspent, p.PrestigeCount));
        Assert.Empty(p.EssencePointsSpent);
    }

    [Fact]
    public async Task Post_battle_save_updates_survivors_and_removes_the_dead_in_one_go()
    {
        using var db = new TempDb();
        var player = await db.NewPlayerAsync();
        var survivor = TempDb.Unit();
        var fallen = TempDb.Unit(allocations: (StatType.Def, 3));
        await db.Roster.UpsertUnitsBatchAsync(player, new[] { survivor, fallen });

        survivor.TotalKills = 2;
        survivor.HasBattled = true;
        await db.Roster.SavePostBattleAtomicAsync(player, new[] { survivor }, new[] { fallen.Guid });

        var roster = await db.Roster.GetRosterAsync(player);
        Assert.Equal(survivor.Guid, Assert.Single(roster).Guid);
        Assert.Equal((2, true), (roster[0].TotalKills, roster[0].HasBattled));
        using var conn = db.Factory.Create();
        // Reads the allocation table directly, because GetRosterAsync cannot show rows left behind
        // for a removed unit; fallen had 3 Def points.
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM persistent_unit_allocations WHERE unit_guid = @g", new { g = fallen.Guid }));
    }

    [Fact]
    public async Task Upsert_refuses_lower_essence_another_players_unit_and_an_unknown_player()
    {
        using var db = new TempDb();
        var owner = await db.NewPlayerAsync();
        var other = await db.NewPlayerAsync();
        var unit = TempDb.Unit(essence: 12);
        await db.Roster.UpsertUnitAsync(owner, unit);

        unit.TotalEssenceEarned = 6;
        // The stored unit holds 12 essence, so saving it with 6 fails; Cause names the rule the
        // database refused.
        var lowered = await Assert.ThrowsAsync<PersistenceInvariantException>(() => db.Roster.UpsertUnitAsync(owner, unit));
        Assert.Equal("monotonic_essence", lowered.Cause);

        unit.TotalEssenceEarned = 12;
        // The same guid saved under another player throws and changes nothing: other still has no
        // units and owner's unit keeps 12 essence.
        await Assert.ThrowsAsync<UnitNotFoundForPlayerException>(() => db.Roster.UpsertUnitAsync(other, unit));
        Assert.Empty(await db.Roster.GetRosterAsync(other));
        Assert.Equal(12, (await db.Roster.GetUnitAsync(owner, unit.Guid)).TotalEssenceEarned);

        // A player id with no players row fails on the foreign key instead of creating the unit.
        var stranger = await Assert.ThrowsAsync<PersistenceInvariantException>(() =>
            db.Roster.UpsertUnitAsync(new PlayerId("p_nobody"), TempDb.Unit()));
        Assert.Equal("foreign_key", stranger.Cause);
    }
}
