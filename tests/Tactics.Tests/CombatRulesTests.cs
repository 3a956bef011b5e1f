/*
 * Exercises battle rules against the game's own classes on a small map: damage rolls, pathfinding
 * and zone of control, line of sight, ability shapes, self-targeting and the sequencing of
 * animations. A local Grid implements ICellManager so the services run on a 6×4 board. Unit writes
 * private NetworkUnit fields by reflection and registers each unit with the UnitLookup that the
 * zone, occupancy and sight checks query. The collection attribute groups these tests with the
 * in-process game tests, which don't run in parallel; only the self-targeting test runs on
 * InProcessGame's main thread.
 */
using System.Collections.Generic;
using System.Linq;
using TacticsGame.Abilities;
using TacticsGame.Animation;
using TacticsGame.Abilities.Shapes;
using TacticsGame.Abilities.Targeting;
using TacticsGame.Combat;
using TacticsGame.Grid;
using TacticsGame.Match;
using TacticsGame.Network;
using TacticsGame.Battle;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using UnityEngine;
using UnityEngine.StandIn;

namespace Tactics.Tests;

/// <summary>The battle rules jobs 7–8 rest on, through the game's own classes on a small grid.</summary>
[Collection("in-process game")]
public class CombatRulesTests
{
    /// <summary>A 6×4 grid of open cells; the listed walls cost 1000 (impassable, block sight).</summary>
    sealed class Grid : ICellManager
    {
        /// <summary>
        /// Cells are keyed by (x, y); every coordinate from 0–5 by 0–3 gets one.
        /// </summary>
        readonly Dictionary<(int, int), ICell> _cells = new();
        public Grid(params (int, int)[] walls)
        {
            // A wall is an ordinary cell with movement cost 1000 instead of 1, and each cell's
            // position equals its grid coordinate.
            for (int x = 0; x < 6; x++)
                for (int y = 0; y < 4; y++)
                    _cells[(x, y)] = new Cell(x, y, walls.Contains((x, y)) ? 1000f : 1f, new Vector3Impl(x, y, 0));
        }
        public ICell this[int x, int y] => _cells[(x, y)];
        /// <summary>
        /// GetValueOrDefault returns null for coordinates off the map, where the indexer above
        /// would throw.
        /// </summary>
        public ICell GetCellAt(IVector2Int c) => _cells.GetValueOrDefault((c.x, c.y));
        public IEnumerable<ICell> GetCells() => _cells.Values;
    }

    /// <summary>
    /// Places a unit at (x, y) with STR 10, 20 of 20 health and the given DEF and DEX; dying sets
    /// the pending-death flag.
    /// </summary>
    static NetworkUnit Unit(UnitLookup lookup, int player, int x, int y, int def = 5, int dex = 5, bool dying = false)
    {
        var u = new GameObject($"p{player}").AddComponent<NetworkUnit>();
        foreach (var (f, v) in new (string, object)[] { ("_playerNumber", player), ("_cellPosition", new Vector2Int(x, y)),
            ("_def", def), ("_dex", dex), ("_str", 10), ("_health", 20f), ("_maxHealth", 20f), ("_isPendingDeath", dying) })
            typeof(NetworkUnit).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(u, v);
        // Registering makes the unit visible to the lookup's occupancy and zone-of-control
        // queries.
        lookup.Register(u);
        return u;
    }

    [Fact]
    public void Damage_falls_with_the_targets_defence_and_dodge_and_the_roll_stays_in_its_bands()
    {
        Assert.Equal(5f, CombatFormulas.CalculateDamageExpected(10, 10, 0), 3);    // 10 · 10/20
        Assert.Equal(2.5f, CombatFormulas.CalculateDamageExpected(10, 10, 25), 3); // dodge 25/(25+25)
        Assert.Equal(0f, CombatFormulas.CalculateDamageExpected(0, 0, 0));

        var lookup = new GameObject("lookup").AddComponent<UnitLookup>();
        // Expected damage for STR 10 against DEF 10 is 5 (10 · 10/20). The bands below surround
        // that value: a normal hit 4.25–5.75 (5 ± 15%), a strong hit 6.25–7 (1.25× to 1.4×), and a
        // fumble 0.
        var (a, t) = (Unit(lookup, 1, 0, 0), Unit(lookup, 0, 1, 0, def: 10, dex: 0));
        var seen = new HashSet<HitOutcome>();
        // 2000 rolls make it very likely that all three outcomes appear, which the final count
        // demands.
        for (int i = 0; i < 2000; i++)
        {
            float d = CombatFormulas.CalculateDamage(a, t, TacticsGame.Abilities.Effects.DamageType.Physical, 1f, out var o);
            seen.Add(o);
            // Any outcome other than Fumble or StrongHit is held to the normal band.
            var (lo, hi) = o switch { HitOutcome.Fumble => (0f, 0f), HitOutcome.StrongHit => (6.25f, 7f), _ => (4.25f, 5.75f) };
            // The 0.001 slack absorbs float rounding at the band edges.
            Assert.InRange(d, lo - 0.001f, hi + 0.001f);
        }
        Assert.Equal(3, seen.Count);
    }

    [Fact]
    public void Paths_go_round_walls_and_an_enemy_whose_defence_reaches_the_movers_dexterity_holds_its_neighbours()
    {
        // Walls fill column 2 from y 0 to 2, leaving row 3 as the only crossing. From (0,0),
        // reaching (4,0) therefore costs 3 up, 4 across and 3 down, 10 in all.
        var grid = new Grid((2, 0), (2, 1), (2, 2));
        var paths = new PathfindingService(grid);
        // Paths are cached from (0,0) before any cost or path is asked for.
        paths.CachePaths(grid[0, 0]);
        Assert.Equal(10f, paths.GetCostTo(grid[4, 0]));  // up to row 3, across, down
        // A wall cell yields an empty path rather than one that steps onto it.
        Assert.Empty(paths.FindPath(grid[2, 1]));

        var lookup = new GameObject("lookup").AddComponent<UnitLookup>();
        // The mover has DEX 6. The DEF 6 enemy at (4,3) reaches that and holds (3,3); the DEF 5
        // enemy at (4,0) doesn't hold (3,0); the dying DEF 9 enemy at (0,1) holds neither (0,0)
        // nor its own cell.
        var mover = Unit(lookup, 1, 0, 3, dex: 6);
        Unit(lookup, 0, 4, 3, def: 6);
        Unit(lookup, 0, 4, 0, def: 5);
        Unit(lookup, 0, 0, 1, def: 9, dying: true);
        Assert.True(MoveCommand.IsCellInZoC(grid[3, 3], mover, lookup, grid));
        Assert.False(MoveCommand.IsCellInZoC(grid[3, 0], mover, lookup, grid));   // DEF 5 < DEX 6
        Assert.False(MoveCommand.IsCellInZoC(grid[0, 0], mover, lookup, grid));   // a dying enemy holds nothing
        Assert.False(lookup.IsCellOccupiedByLivingUnit(new Vector2Int(0, 1)));    // ... nor its cell
        Assert.True(lookup.IsCellOccupiedByLivingUnit(new Vector2Int(4, 3)));
    }

    [Fact]
    public void Walls_and_enemies_block_sight_as_the_settings_say()
    {
        // One wall at (2,1) and one enemy at (2,3), so rows 0, 1 and 3 give a clear line, a walled
        // line and an enemy-blocked line from x 0 to x 4.
        var grid = new Grid((2, 1));
        var lookup = new GameObject("lookup").AddComponent<UnitLookup>();
        Unit(lookup, 0, 2, 3);
        bool Sees(int x0, int y0, int x1, int y1, LineOfSightSettings s) =>
            LineOfSightService.HasLineOfSight(grid[x0, y0], grid[x1, y1], s, grid, 1, lookup);

        Assert.False(Sees(0, 1, 4, 1, LineOfSightSettings.DefaultAttack));
        Assert.True(Sees(0, 0, 4, 0, LineOfSightSettings.DefaultAttack));
        Assert.False(Sees(0, 3, 4, 3, LineOfSightSettings.DefaultAttack));          // enemy in the way
        // These settings require sight and are blocked by walls but leave the unit check at its
        // default, which lets the enemy-occupied line through.
        Assert.True(Sees(0, 3, 4, 3, new LineOfSightSettings { requiresLineOfSight = true, blockedByWalls = true }));
        // Lobbed settings see past the wall at (2,1).
        Assert.True(Sees(0, 1, 4, 1, LineOfSightSettings.Lobbed));
    }

    [Fact]
    public void Shapes_turn_with_the_facing_and_are_cut_at_the_map_edge()
    {
        // Shapes are resolved from (1,1) on an open grid, so any cell below x 0 or y 0 is cut.
        var grid = new Grid();
        List<Vector2Int> Cells(AbilityShapeType shape, int radius, int fx, int fy, params Vector2Int[] offsets) =>
            AbilityShapeResolver.Resolve(new AbilityShapeData { shape = shape, radius = radius, offsets = offsets },
                new Vector2Int(1, 1), new Vector2Int(fx, fy), grid).OrderBy(v => v.x).ThenBy(v => v.y).ToList();
        Vector2Int V(int x, int y) => new(x, y);

        Assert.Equal(new[] { V(2, 0), V(2, 1), V(2, 2) }, Cells(AbilityShapeType.Cone3, 1, 1, 0));
        // Facing (0,-1), the four-cell line keeps only (1,0); the rest falls below row 0.
        Assert.Equal(new[] { V(1, 0) }, Cells(AbilityShapeType.Line, 4, 0, -1));
        Assert.Equal(new[] { V(0, 0), V(0, 2), V(2, 0), V(2, 2) }, Cells(AbilityShapeType.DiagCross, 1, 0, 1));
        Assert.Equal(new[] { V(3, 1), V(3, 3) }, Cells(AbilityShapeType.Star8, 2, 0, 1).Where(v => v.x == 3));  // rays, not the square
        // With facing (1,0), a custom offset's y runs along the facing and its x runs sideways:
        // (-1,3) lands at (1+3, 1-1) = (4,0).
        Assert.Equal(new[] { V(2, 1), V(3, 1), V(4, 0), V(4, 2) },
            Cells(AbilityShapeType.Custom, 0, 1, 0, V(0, 1), V(0, 2), V(-1, 3), V(1, 3)));
    }

    [Fact]
    public void A_unit_ability_that_may_target_self_takes_its_caster()
    {
        InProcessGame.Run(() =>
        {
            var eve = InProcessGame.Connect("eve");
            var player = eve.identity.GetComponent<TacticsPlayer>();
            var caster = InProcessGame.DeployVanguard(eve).Units.Single(u => u.PlayerNumber == player.PlayerNumber);
            var data = ScriptableObject.CreateInstance<AbilityData>();
            data.targeting.canTargetSelf = true;
            var handler = new UnitTargetingHandler();
            // The handler is told which ability is selected before the caster's own unit is
            // clicked, and a confirmed result shows self-targeting is accepted.
            handler.OnAbilitySelected(caster, data);

            Assert.True(handler.OnUnitClicked(caster.Unit, caster, data).IsConfirmed);
        });
    }

    [Fact]
    public void A_one_shot_animation_started_as_the_last_one_ends_plays_instead_of_idle()
    {
        var animator = new GameObject("unit").AddComponent<SpriteRenderer>().gameObject.AddComponent<UnitAnimator>();
        animator.Initialize(new TacticsGame.Units.Data.UnitAnimationSet { idleFrames = new Sprite[1], attackFrames = new Sprite[2], hitFrames = new Sprite[2] });
        // Hit is started from inside Attack's completion handler, the moment at which the animator
        // would otherwise return to idle.
        animator.AnimationComplete += s => { if (s == UnitAnimationState.Attack) _ = animator.PlayAnimationAsync(UnitAnimationState.Hit); };
        _ = animator.PlayAnimationAsync(UnitAnimationState.Attack);
        // Update is private, so frames are advanced by invoking it directly instead of through an
        // engine loop.
        var update = typeof(UnitAnimator).GetMethod("Update", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        for (int frame = 0; frame < 12; frame++) update.Invoke(animator, null);      // the attack's two frames at 12 fps

        // Hit must be current and still playing after the twelve updates.
        Assert.Equal((UnitAnimationState.Hit, true), (animator.CurrentState, animator.IsPlaying));
    }
}
