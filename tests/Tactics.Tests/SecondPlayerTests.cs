using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Mirror;
using TacticsGame.Battle;
using TacticsGame.Match;
using TacticsGame.Network;
using TacticsGame.Network.Identity;
using UnityEngine;
using UnityEngine.StandIn;

namespace Tactics.Tests;

[CollectionDefinition("in-process game", DisableParallelization = true)]
public class InProcessGameCollection { }

/// <summary>
/// The game in the test process, started as the host starts it, on its own main thread. The host's player
/// logs in and plays through the device; a second player is a connection the server takes in, as a remote client's would be.
/// </summary>
internal static class InProcessGame
{
    static readonly BlockingCollection<Action> MainThread = new();
    static int _nextConnectionId = 1000;

    static InProcessGame()
    {
        var started = new ManualResetEventSlim();
        new Thread(() =>
        {
            TacticsHost.Program.Start(new string[0]);
            foreach (var c in GameRun.LogIn("hostess")) Device.Execute(c);
            started.Set();
            foreach (var work in MainThread.GetConsumingEnumerable()) work();
        }) { IsBackground = true }.Start();
        started.Wait();
    }

    /// <summary>Runs <paramref name="body"/> on the game's main thread and waits for it.</summary>
    public static void Run(Action body)
    {
        ExceptionDispatchInfo error = null;
        var done = new ManualResetEventSlim();
        MainThread.Add(() => { try { body(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } done.Set(); });
        done.Wait();
        error?.Throw();
    }

    public static void Type(params string[] commands) { foreach (var c in commands) Device.Execute(c); }

    /// <summary>A remote client connects, logs in as <paramref name="username"/>, gets ready and gets its player object.</summary>
    public static NetworkConnectionToClient Connect(string username)
    {
        var conn = new NetworkConnectionToClient(_nextConnectionId++);
        NetworkServer.AddConnection(conn);
        typeof(TacticsAuthenticator).GetMethod("OnIdentityRequest", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(NetworkManager.singleton.authenticator, new object[] { conn, new TacticsAuthenticator.IdentityRequestMessage { username = username } });
        for (int i = 0; i < 600 && !conn.isAuthenticated; i++) Engine.Step();
        Assert.True(conn.isAuthenticated);
        NetworkManager.singleton.OnServerReady(conn);
        NetworkManager.singleton.OnServerAddPlayer(conn);
        Engine.Run(1);
        return conn;
    }
}

/// <summary>A second networked player: joining another player's match from the lobby, and a rejoin after a dropped connection.</summary>
[Collection("in-process game")]
public class SecondPlayerTests
{
    static TacticsPlayer Player(NetworkConnectionToClient conn) => conn.identity.GetComponent<TacticsPlayer>();

    static PlayerId Id(NetworkConnectionToClient conn) => (PlayerId)conn.authenticationData;

    [Fact]
    public void A_lobby_player_sees_the_hosts_match_as_joinable_and_joins_its_deployment()
    {
        InProcessGame.Run(() =>
        {
            InProcessGame.Type("click create-battle-btn", "click start-battle-btn", "wait 2");
            var hostId = (PlayerId)NetworkServer.localConnection.authenticationData;
            var match = MatchService.Instance.GetMatchOfPlayer(hostId);
            var bob = InProcessGame.Connect("bob");

            var battle = match.CurrentBattle.netIdentity;
            Assert.Contains(battle, bob.observing);                                // what IsJoinable reads on bob's client
            Assert.Contains(match.netIdentity, bob.observing);
            Assert.DoesNotContain(NetworkServer.localConnection.identity, bob.observing);
            Assert.DoesNotContain(bob.observing, o => o.GetComponent<NetworkUnit>() != null);
            Assert.True(match.IsJoinable);

            Player(bob).CmdJoinMatch(match.MatchId);
            Engine.Run(2);

            Assert.Equal(2, match.CurrentBattle.GetPlayerNumber(Id(bob)));
            Assert.Equal(BattleState.Deployment, match.CurrentBattle.State);
            Assert.True(Player(bob).IsInBattle);
        });
    }

    [Fact]
    public void A_player_whose_connection_drops_logs_in_again_and_gets_their_deployed_unit_back()
    {
        InProcessGame.Run(() =>
        {
            var dora = InProcessGame.Connect("dora");
            Player(dora).CmdCreateMatch(LobbyService.Instance.AvailableCampaigns[0].name);
            Engine.Run(2);
            Player(dora).CmdDeployPersistentUnit(new Vector2Int(0, 2), "Vanguard", "");
            Engine.Run(2);
            var battle = MatchService.Instance.GetMatchOfPlayer(Id(dora)).CurrentBattle;
            int number = battle.GetPlayerNumber(Id(dora));
            var unit = battle.Units.Single(u => u.PlayerNumber == number);
            Assert.Same(dora, unit.netIdentity.connectionToClient);

            dora.Disconnect();
            Engine.Run(1);
            var again = InProcessGame.Connect("dora");

            Assert.True(unit != null, "the unit stayed in the battle");
            Assert.Contains(unit, battle.Units);
            Assert.Same(again, unit.netIdentity.connectionToClient);
            Assert.Equal(number, Player(again).PlayerNumber);
        });
    }
}
