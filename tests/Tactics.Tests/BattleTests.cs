using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TacticsGame.Abilities;
using TacticsGame.Battle;
using TacticsGame.Match;
using TacticsGame.Network;
using TacticsGame.UI;
using TacticsGame.Units.Data;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace Tactics.Tests;

/// <summary>Jobs 7–8 from the start: a battle on the placeholder map (walls (5,3), (5,4), (6,6); PvE Vanguard (8,3), Ranger (8,5)).</summary>
public class BattleTests
{
    /// <summary>Enters a match, clears the auto-deployed zone, deploys a Vanguard at (1,3) and a Ranger at (1,4), then readies.</summary>
    static string[] ToCombat(string user, params string[] then) => GameRun.LogIn(user)
        .Concat(new[] { "click create-battle-btn", "click start-battle-btn", "wait 2" })
        .Concat(from x in new[] { 0, 1 } from y in new[] { 2, 3, 4, 5 } select $"cell {x} {y}")
        .Concat(new[] { "click Vanguard", "cell 1 3", "click Ranger", "cell 1 4", "click ready-button", "wait 1" })
        .Concat(then).ToArray();

    /// <summary>
    /// Unit lines in the screen dump start with two spaces and hold " (x,y) "; the text after ") "
    /// is the unit's name, or null when no unit stands there.
    /// </summary>
    static string At(string screen, int x, int y) =>
        screen.Split('\n').FirstOrDefault(l => l.StartsWith("  ") && l.Contains($" ({x},{y}) "))?.Split(") ")[1].Trim();

    [Fact]
    public void The_player_moves_within_points_uses_a_volley_is_refused_out_of_range_and_ends_the_turn()
    {
        // Screens: 0 after the refused move, 1 after moving and aiming, 2 after the volley and the
        // Alt hover, 3 after End Turn.
        var run = GameRun.Play(ToCombat("bart",
            "cell 1 4", "cell 6 4", "screen",                        // Ranger: (6,4) is past a wall and its 4 points
            "cell 4 5", "key 4", "hover 8 5", "screen",               // moved; Volley aimed at the enemy Ranger
            "cell 8 5", "wait 2", "cell 1 3", "cell 8 3",             // volley; the Vanguard's strike is out of range
            "hold alt", "hover 8 4", "hover 8 3", "screen", "release alt",
            "key Enter", "wait 10", "screen"));
        var s = run.Screens;
        string ranger = At(s[0], 1, 4);

        Assert.NotNull(ranger);
        // The refused move leaves the Ranger at (1,4) and nothing at (6,4).
        Assert.Null(At(s[0], 6, 4));
        // The same name at (4,5) shows the Ranger moved.
        Assert.Equal(ranger, At(s[1], 4, 5));
        Assert.Matches(@"Est\. Damage: \d+–\d+ .*Target dodge \d+%", s[1]);
        Assert.Contains("ArrowLayer", s[1]);                                   // the volley's area
        Assert.Matches($"\"{ranger} hits Ranger for \\d+ damage", s[2]);
        // The Vanguard at (1,3) cannot reach (8,3), so no hit on the Vanguard is logged.
        Assert.DoesNotContain("hits Vanguard", s[2]);
        Assert.Contains("#hover-unit-name \"Vanguard\"", s[2]);
        Assert.Contains("ArrowLayer", s[2]);                                   // Alt: the Vanguard's threat area
        // Wait 10 lets the PvE turn run and hand the turn back to the player.
        Assert.Contains("\"Turn 1: PvE\"", s[3]);
        Assert.Contains("\"Turn 2: Player 1\"", s[3]);
        Assert.Contains("#player-label \"Your Turn\"", s[3]);
    }

    [Fact]
    public void Cells_on_the_maps_bottom_and_top_rows_take_clicks_clear_of_the_hud()
    {
        var run = GameRun.Play(ToCombat("dina", "cell 1 3", "cell 1 0", "cell 1 4", "cell 1 7", "screen"));

        Assert.NotNull(At(run.LastScreen, 1, 0));                              // the Vanguard moved down, above the bottom bar
        Assert.NotNull(At(run.LastScreen, 1, 7));                              // the Ranger moved up, far from the bottom bar
    }

    [Fact]
    public void Auto_battle_plays_the_players_turns_until_it_is_turned_off()
    {
        // Wait 25 must cover the player's first turn played by auto-battle and the start of the
        // PvE turn.
        var run = GameRun.Play(ToCombat("cleo", "click auto-battle-button", "wait 25", "screen",
            "click auto-battle-button", "wait 1", "screen"));
        var s = run.Screens;

        Assert.Contains("#auto-battle-button \"Auto: ON\"", s[0]);
        Assert.Contains("\"Turn 2: PvE\"", s[0]);                              // nobody pressed End Turn
        // Any of the PvE AI's logged action kinds counts.
        Assert.Matches("\\[PvEAI\\] #\\d+ (attacked|move\\+attacked|follow-up attacked|used)", run.Log);
        Assert.Contains("Starting AI turn for player 1", run.Log);
        Assert.Contains("#auto-battle-button \"Auto: Off\"", s[1]);
    }
}

/// <summary>Job 8 through server calls: auto-battle switched on by the battle itself, as a scenario script does.</summary>
[Collection("in-process game")]
public class ServerBattleTests
{
    [Fact]
    public void Auto_battle_turned_on_by_the_battle_keeps_playing_the_players_later_turns()
    {
        InProcessGame.Run(() =>
        {
            var gus = InProcessGame.Connect("gus");
            var player = gus.identity.GetComponent<TacticsPlayer>();
            var battle = InProcessGame.DeployVanguard(gus);
            // Ready, then one step into combat, before auto-battle is switched on from the server
            // side.
            player.CmdSetReady(true);
            Engine.Run(1);

            battle.ServerSetAutoBattle(player.PlayerNumber, true);
            Engine.Run(40);

            // Nothing here ends a turn, so reaching turn 3 means auto-battle ended the player's
            // turn by itself.
            Assert.True(battle.GameState.TurnNumber >= 3, $"stuck at turn {battle.GameState.TurnNumber}");
        });
    }
}

/// <summary>Job 7's battle HUD in the running game, on a document of its own.</summary>
[Collection("in-process game")]
public class BattleHudTests
{
    /// <summary>
    /// Subclassed only so the test can reach UpdateAbilityBar.
    /// </summary>
    sealed class Hud : TacticsController
    {
        public void ShowAbilities(NetworkUnit unit) => UpdateAbilityBar(unit);
    }

    [Fact]
    public void A_hud_whose_document_tree_comes_after_awake_binds_its_buttons_and_shows_a_nameless_ability()
    {
        InProcessGame.Run(() =>
        {
            var go = new GameObject("late-hud");
            go.AddComponent<Hud>();                                            // its UIDocument has no tree yet at Awake
            // The tree asset is set after AddComponent has run Awake, so the following frame must
            // do the binding.
            go.GetComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.LoadFromFile(Path.Combine(Engine.UiRoot, "Main.uxml"));
            Engine.Run(1);
            var root = go.GetComponent<UIDocument>().rootVisualElement;
            InProcessGame.Type("click menu-button 2");                         // the first is the game's own HUD
            Assert.False(root.Q<VisualElement>("settings-panel").ClassListContains("hidden"));

            var unit = new GameObject("unit").AddComponent<NetworkUnit>();
            var data = ScriptableObject.CreateInstance<AbilityData>();
            data.displayName = "";                                             // Unity's value for a name left blank
            unit.gameObject.AddComponent<NetworkMoveAbility>().Configure(data);
            go.GetComponent<Hud>().ShowAbilities(unit);
            // An empty display name shows as "?" on the ability button.
            Assert.Equal("?", root.Q<VisualElement>("ability-bar").Q<Label>().text);

            // Unity defers Destroy to the end of the frame; the step runs it so the HUD does not
            // linger into later tests.
            UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(unit.gameObject);
            Engine.Step();
        });
    }
}
