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
}
