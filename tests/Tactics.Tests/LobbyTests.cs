using System.Linq;
using System.Reflection;
using TacticsGame.Match;
using UnityEngine;

namespace Tactics.Tests;

/// <summary>Job 4: the lobby (campaign list, create and enter a match, switch account) and the match list's joinable rule.</summary>
public class LobbyTests
{
    [Fact]
    public void Switch_account_returns_to_the_connect_screen_and_a_created_match_takes_the_player_out_of_the_lobby()
    {
        // Screens[0] is taken after switching account, Screens[1] after pressing create, and
        // Screens[2] after starting the battle.
        var run = GameRun.Play(GameRun.LogIn("alice").Concat(new[] { "click switch-account-btn", "wait 1", "screen" })
            .Concat(GameRun.LogIn("bob")).Concat(new[] { "click create-battle-btn", "screen", "click start-battle-btn", "wait 1", "screen" }));

        // After switching account the username field is back and empty.
        Assert.Contains("#username-field \"Username\" = \"\"", run.Screens[0]);
        Assert.DoesNotContain("#lobby-panel", run.Screens[0]);
        Assert.Contains("#map-select \"Campaign\" = \"First March\" {First March | Long Road}", run.Screens[1]);
        Assert.DoesNotContain("#lobby-panel", run.Screens[2]);
    }

    [Fact]
    public void A_client_sees_a_match_as_joinable_from_the_synced_player_count()
    {
        // On a client the server's player table is empty; only the SyncVars arrive.
        var match = new GameObject("match").AddComponent<MatchInstance>();
        // The private SyncVar field is set directly, standing in for the value a client receives.
        var playerCount = typeof(MatchInstance).GetField("_playerCount", BindingFlags.Instance | BindingFlags.NonPublic);

        // With one player the match is joinable; with two it is not.
        playerCount.SetValue(match, 1);
        Assert.True(match.IsJoinable);
        playerCount.SetValue(match, 2);
        Assert.False(match.IsJoinable);
    }
}
