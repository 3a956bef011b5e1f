/*
 * Checks the end of a battle in three ways: a full game process driven by typed device commands, a
 * GameState fed hand-built units, and the roster service saving post-battle results to storage.
 * Unit and Set write NetworkUnit's private fields by name through reflection, so a renamed field
 * makes GetField return null and fails at run time, not at compile time. Fight registers the
 * units, starts the game, then marks one unit dead and unregisters it, and returns the first
 * CombatEnded result, or null when none was raised.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TacticsGame.Combat;
using TacticsGame.Battle;
using TacticsGame.Network;
using TacticsGame.Roster;
using TacticsGame.Units.Data;
using UnityEngine;

namespace Tactics.Tests;

/// <summary>Job 9: the battle's end, its rewards, the roster it leaves behind, and the match's way on.</summary>
public class BattleEndTests
{
    /// <summary>
    /// The six Enter/wait pairs give the PvE side turns to reach and kill the lone Arcanist. The
    /// run captures two screens: the results screen, then the roster screen after returning to the
    /// menu.
    /// </summary>
    [Fact]
    public void A_lone_unit_falling_shows_defeat_and_its_rewards_return_to_menu_leaves_and_permadeath_drops_it_from_the_roster()
    {
        // Clear the auto-deployed zone, deploy one Arcanist, march it at the PvE pair and end turns until it falls.
        var run = GameRun.Play(GameRun.LogIn("fay").Concat(new[] { "click create-battle-btn", "click start-battle-btn", "wait 2" })
            .Concat(from x in new[] { 0, 1 } from y in new[] { 2, 3, 4, 5 } select $"cell {x} {y}")
            .Concat(new[] { "click Arcanist", "cell 1 3", "click ready-button", "wait 1", "cell 1 3", "cell 4 3" })
            .Concat(Enumerable.Repeat(new[] { "key Enter", "wait 3" }, 6).SelectMany(c => c))
            .Concat(new[] { "screen", "click return-menu-button", "wait 1", "click manage-roster-btn", "screen" }));
        // The fallen unit's name is read from the results screen so the roster screen can be
        // checked for its absence; with no reward-unit-name match, Groups[1].Value is an empty
        // string.
        string end = run.Screens[0], fallen = Regex.Match(end, "reward-unit-name \"([^\"]+)\"").Groups[1].Value;

        Assert.Contains("#result-label \"Defeat\"", end);
        Assert.Contains(".reward-xp \"+0 XP\"", end);
        Assert.DoesNotContain("#continue-button", end);
        // The log confirms the save counted the Arcanist as dead, which is what makes it vanish
        // from the roster under permadeath.
        Assert.Contains("Persisted roster for P1: 0 survivors, 1 dead", run.Log);
        Assert.Contains("#create-battle-btn", run.Screens[1]);
        // Requiring some unit card stops the next check from passing only because the roster
        // screen lists no units at all.
        Assert.Contains(".unit-card-name", run.Screens[1]);
        Assert.DoesNotContain($".unit-card-name \"{fallen}\"", run.Screens[1]);
    }

    /// <summary>
    /// Gives a unit on a fresh GameObject 20 max health. Kills and level feed the XP sums the
    /// results are checked against, and guid ties it to a stored roster unit.
    /// </summary>
    static NetworkUnit Unit(int player, float health = 20f, int kills = 0, int level = 1, string guid = null) =>
        Set(new GameObject($"p{player}").AddComponent<NetworkUnit>(), ("_playerNumber", player), ("_health", health),
            ("_maxHealth", 20f), ("_killsThisCombat", kills), ("_level", level), ("_persistentGuid", guid));

    static NetworkUnit Set(NetworkUnit u, params (string field, object value)[] fields)
    {
        // Each named private instance field is set in turn; a value whose type doesn't match the
        // field makes SetValue throw.
        foreach (var (f, v) in fields)
            typeof(NetworkUnit).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(u, v);
        return u;
    }

    /// <summary>A PvE battle of player 1's units against one PvE unit; <paramref name="fallen"/> dies and is removed.</summary>
    static CombatResult? Fight(NetworkUnit[] units, NetworkUnit fallen)
    {
        var state = new GameObject("battle").AddComponent<GameState>();
        var results = new List<CombatResult>();
        // Subscribing before StartGame catches any CombatEnded raised later, including one raised
        // by the unregistration below.
        state.CombatEnded += results.Add;
        // Only player 1 is registered; units of player 0 stand for the PvE side.
        state.RegisterPlayer(null, 1);
        foreach (var u in units) state.RegisterUnit(u);
        state.StartGame();
        // The unit gets zero health and the pending-death flag before it is unregistered, so
        // whatever end check runs on its removal sees a fallen unit.
        Set(fallen, ("_health", 0f), ("_isPendingDeath", true));
        state.UnregisterUnit(fallen);
        // Null means no battle end was reported, which is the case while each side still has a
        // unit standing.
        return results.Count > 0 ? results[0] : null;
    }

    [Fact]
    public void The_last_enemy_falling_wins_with_xp_for_kills_and_a_level_up_and_the_last_own_unit_falling_loses()
    {
        var pve = Unit(0);
        Assert.Null(Fight(new[] { Unit(1), pve, Unit(0) }, pve));      // another PvE unit still stands

        var hero = Unit(1, kills: 1);
        // pve is reassigned to a fresh unit, so in this fight the fallen unit is player 0's only
        // one.
        var won = Fight(new[] { hero, Unit(1), pve = Unit(0) }, pve).Value;
        // Filtering on kills as well as net id singles out the hero's row among player 1's
        // results.
        var h = won.UnitResults.Single(r => r.NetId == hero.netId && r.Kills == 1);
        Assert.True(won.IsVictoryFor(1));
        Assert.Equal((60, true, 2, true), (h.XPEarned, h.LeveledUp, h.NewLevel, h.Survived));   // 30 a kill + 10 + 20
        // The kill-less survivor's 30 is the 10 and 20 parts without a kill bonus, so the hero's
        // extra 30 comes from its single kill.
        Assert.Equal(30, won.UnitResults.Single(r => r.Kills == 0).XPEarned);
        Assert.Equal(6, hero.EssenceEarnedThisBattle);

        var lone = Unit(1);
        // Player 1's only unit falls while the PvE unit stands, so the result is a loss in which
        // the dead unit earns no XP.
        var lost = Fight(new[] { lone, Unit(0) }, lone).Value;
        Assert.False(lost.IsVictoryFor(1));
        Assert.Equal((false, 0), (lost.UnitResults[0].Survived, lost.UnitResults[0].XPEarned));
    }

    [Fact]
    public async Task The_roster_keeps_a_survivors_progress_healed_and_loses_the_dead_only_under_permadeath()
    {
        var service = Assert.IsType<RosterService>(ServerRoster.Service());
        // Each call creates a new player with two stored units, saves one as a survivor and the
        // other as fallen, and returns both for the checks.
        async Task<(PlayerId, PersistentUnit, PersistentUnit)> Battle(bool heal, bool permadeath)
        {
            // A random 12-character hex suffix gives each call its own username, so the two calls
            // never share a roster.
            var player = await service.IdentityRepository.ResolveOrCreateByUsernameAsync("e" + System.Guid.NewGuid().ToString("N")[..12]);
            var (kept, fallen) = (TempDb.Unit(), TempDb.Unit());
            await ServerRoster.Roster.UpsertUnitsBatchAsync(player, new List<PersistentUnit> { kept, fallen });
            // The survivor carries the kept unit's guid, which links it to its stored row; the
            // fallen unit is passed by guid alone.
            var survivor = Set(Unit(1, health: 5f, kills: 2, level: 2, guid: kept.Guid),
                ("_currentXP", 10), ("_essenceEarnedThisBattle", 6), ("_spendableEssenceEarnedThisBattle", 6));
            await service.SavePostBattleResultsAsync(player, new List<NetworkUnit> { survivor }, new List<string> { fallen.Guid }, heal, permadeath);
            return (player, kept, fallen);
        }

        // With heal and permadeath on, only the survivor remains, with its level, XP, kills and
        // essence, and its health restored to the Vanguard's derived maximum.
        var (p1, kept, _) = await Battle(heal: true, permadeath: true);
        var k = Assert.Single(await ServerRoster.Roster.GetRosterAsync(p1));
        Assert.Equal((kept.Guid, 2, 10, 2, 6, 6), (k.Guid, k.Level, k.CurrentXP, k.TotalKills, k.TotalEssenceEarned, k.EssenceUnspent));
        Assert.Equal(k.Derive(UnitDataRegistry.GetUnitData("Vanguard")).MaxHealth, k.CurrentHealth);

        // Without heal or permadeath, the survivor keeps the 5 health it ended on. The fallen unit
        // stays stored but flagged not alive, and the veteran roster leaves it out.
        var (p2, hurt, dead) = await Battle(heal: false, permadeath: false);
        Assert.Equal((hurt.Guid, 5f), (await service.GetVeteranRosterAsync(p2)).Select(u => (u.Guid, u.CurrentHealth)).Single());
        Assert.False((await ServerRoster.Roster.GetRosterAsync(p2)).Single(u => u.Guid == dead.Guid).IsAlive);
    }
}
