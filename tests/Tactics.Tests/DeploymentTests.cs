/*
 * Plays deployment through the game process. Each test logs in, starts a match and clears the
 * auto-deployed spawn cells, then places, swaps, removes and readies units by typed cell clicks.
 * At reads a screen's grid listing: it returns the text after the ") " that follows a cell's
 * coordinates, or null when no line names that cell.
 */
using System.Linq;

namespace Tactics.Tests;

/// <summary>Job 6 from the start: a match's deployment on the placeholder map (player-1 zone x 0–1, y 2–5; PvE at (8,3), (8,5)).</summary>
public class DeploymentTests
{
    /// <summary>Log in, create a First March match, then click every own spawn cell: whatever auto-deploy placed is undeployed.</summary>
    static string[] EnterAndClearZone(string user) => GameRun.LogIn(user)
        .Concat(new[] { "click create-battle-btn", "click start-battle-btn", "wait 2", "screen" })
        .Concat(from x in new[] { 0, 1 } from y in new[] { 2, 3, 4, 5 } select $"cell {x} {y}").ToArray();

    /// <summary>
    /// Unlike the helper in BattleTests, any line containing the coordinates counts, not only
    /// indented ones.
    /// </summary>
    static string At(string screen, int x, int y) =>
        screen.Split('\n').FirstOrDefault(l => l.Contains($" ({x},{y}) "))?.Split(") ")[1].Trim();

    [Fact]
    public void Deploying_swapping_and_undeploying_then_ready_starts_combat()
    {
        var run = GameRun.Play(EnterAndClearZone("dora").Concat(new[]
        {
            "click Vanguard", "cell 0 2", "click Ranger", "cell 0 3", "screen",
            "click Arcanist", "cell 0 2", "cell 0 3", "screen",
            "click ready-button", "screen",
        }).ToArray());
        // s[0] is taken on entering, before the zone is cleared; s[1] after placing two units;
        // s[2] after the Arcanist clicks; s[3] after Ready.
        var s = run.Screens;

        Assert.Contains("\"New Recruits\"", s[0]);
        Assert.Equal("Vanguard", At(s[0], 8, 3));
        Assert.Equal("Ranger", At(s[0], 8, 5));
        Assert.Contains("\"Units: 2/4\"", s[1]);
        Assert.NotNull(At(s[1], 0, 3));
        // With the Arcanist selected, clicking the Vanguard's cell (0,2) puts a different unit
        // there, and clicking the occupied (0,3) empties it, so the count drops from 2/4 to 1/4.
        Assert.NotEqual(At(s[1], 0, 2), At(s[2], 0, 2));   // swapped
        Assert.NotNull(At(s[2], 0, 2));
        Assert.Null(At(s[2], 0, 3));                       // undeployed
        Assert.Contains("\"Units: 1/4\"", s[2]);
        Assert.Contains("#turn-label \"Turn 1\"", s[3]);
        Assert.DoesNotContain("#deployment-panel", s[3]);
    }

    [Fact]
    public void Ready_with_no_unit_and_a_cell_outside_the_zone_are_refused()
    {
        var run = GameRun.Play(EnterAndClearZone("edda").Concat(new[]
        {
            "click ready-button", "screen", "click Vanguard", "cell 3 3", "screen",
        }).ToArray());
        // s[0] precedes clearing, s[1] follows Ready with no unit deployed, and s[2] follows a
        // Vanguard click on (3,3), outside the zone.
        var s = run.Screens;

        Assert.Contains("\"Units: 0/4\"", s[1]);
        Assert.Contains("#ready-button \"Ready\"", s[1]);
        Assert.DoesNotContain("#game-panel", s[1]);
        Assert.Contains("Cannot ready - insufficient units", run.Log);
        Assert.Null(At(s[2], 3, 3));
        // The refused cell leaves the Vanguard selected for placement.
        Assert.Contains("\"Placing: Vanguard\"", s[2]);
    }
}
