/*
 * Drives the game process through its connect screen and lobby with typed commands, then checks
 * the screens and log it produces. Each GameRun gets a fresh home directory unless one is passed;
 * the account check passes one to start a second time on the first run's data.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Tactics.Tests;

/// <summary>Jobs 2–4 from the start: connect, play offline, log in, the lobby.</summary>
public class ConnectTests
{
    [Fact]
    public void Connecting_without_a_server_offers_offline_play_which_logs_in_to_the_lobby()
    {
        var run = GameRun.Play(new[] { "type username-field alice", "click connect-button", "screen", "click play-offline-button", "wait 1", "screen" });

        Assert.Contains("#offline-message \"Couldn't reach a game server", run.Screens[0]);
        Assert.Contains("#retry-button", run.Screens[0]);
        Assert.Contains("#create-battle-btn", run.Screens[1]);
        Assert.DoesNotContain("#offline-message", run.Screens[1]);
    }

    [Fact]
    public void A_new_username_gets_150_gold_and_an_empty_roster_and_keeps_its_account_on_the_next_start()
    {
        var first = GameRun.Play(GameRun.LogIn("alice").Append("click manage-roster-btn").Append("screen"));
        // Reusing the first run's Home restarts the game on the same saved data, so the same
        // username should resolve to the same account.
        var again = GameRun.Play(GameRun.LogIn("alice"), first.Home);

        Assert.Contains("\"Gold: 150\"", first.Screens[0]);
        Assert.Contains("\"No units in roster.\"", first.Screens[0]);
        // The account is the token logged just before the quoted username. An empty match would
        // mean no such line, which the next check rules out.
        string Account(GameRun run) => Regex.Match(run.Log, @"authenticated as (\S+) \('alice'\)").Groups[1].Value;
        Assert.NotEqual("", Account(first));
        Assert.Equal(Account(first), Account(again));
    }

    [Fact]
    public void An_invalid_username_is_refused_with_its_code_on_the_connect_screen()
    {
        // The username typed here contains a space and a '!'; login is refused, and the lobby
        // panel never shows.
        var run = GameRun.Play(new[] { "type username-field a b!", "click connect-button", "click play-offline-button", "wait 1", "screen" });

        Assert.Contains("#connect-status \"Login refused: INVALID_USERNAME (code 1).\"", run.Screens[0]);
        Assert.DoesNotContain("#lobby-panel", run.Screens[0]);
    }
}
