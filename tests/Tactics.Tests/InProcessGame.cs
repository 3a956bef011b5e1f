using System;
using System.Collections.Concurrent;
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

/// <summary>
/// The game lives in process-wide statics (one server, one host player, one Resources root), so
/// classes in this collection never run at once.
/// </summary>
[CollectionDefinition("in-process game", DisableParallelization = true)]
public class InProcessGameCollection { }

/// <summary>
/// The game in the test process, started as the host starts it, on its own main thread. The host's player
/// logs in and plays through the device; a second player is a connection the server takes in, as a remote client's would be.
/// </summary>
internal static class InProcessGame
{
    /// <summary>
    /// Work queued here runs, in order, on the thread that started the host.
    /// </summary>
    static readonly BlockingCollection<Action> MainThread = new();
    static int _nextConnectionId = 1000;

    /// <summary>
    /// This runs once per test process. It returns only after the host has started and "hostess"
    /// has reached the lobby.
    /// </summary>
    static InProcessGame()
    {
        var started = new ManualResetEventSlim();
        new Thread(() =>
        {
            NetworkServer.Shutdown();   // the server that the roster tests listened with (ServerRoster), if they ran first
            TacticsHost.Program.Start(new string[0]);
            foreach (var c in GameRun.LogIn("hostess")) Device.Execute(c);
            started.Set();
            // The loop never ends. IsBackground keeps the thread from holding the test process
            // open.
            foreach (var work in MainThread.GetConsumingEnumerable()) work();
        }) { IsBackground = true }.Start();
        started.Wait();
    }

    /// <summary>Runs <paramref name="body"/> on the game's main thread and waits for it.</summary>
    public static void Run(Action body)
    {
        ExceptionDispatchInfo error = null;
        var done = new ManualResetEventSlim();
        // done.Set runs whether or not body throws, so the caller never waits forever. The capture
        // lets the caller rethrow with the original stack trace.
        MainThread.Add(() => { try { body(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } done.Set(); });
        done.Wait();
        error?.Throw();
    }

    /// <summary>
    /// This executes on the calling thread; it does not queue through Run.
    /// </summary>
    public static void Type(params string[] commands) { foreach (var c in commands) Device.Execute(c); }

    /// <summary>A remote client connects, logs in as <paramref name="username"/>, gets ready and gets its player object.</summary>
    public static NetworkConnectionToClient Connect(string username)
    {
        var conn = new NetworkConnectionToClient(_nextConnectionId++);
        NetworkServer.AddConnection(conn);
        // The private handler is called directly with the message a remote client would send, so
        // no transport is needed.
        typeof(TacticsAuthenticator).GetMethod("OnIdentityRequest", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(NetworkManager.singleton.authenticator, new object[] { conn, new TacticsAuthenticator.IdentityRequestMessage { username = username } });
        // This waits at most 600 engine steps for authentication; the assert then fails the test
        // instead of hanging.
        for (int i = 0; i < 600 && !conn.isAuthenticated; i++) Engine.Step();
        Assert.True(conn.isAuthenticated);
        // Ready comes before adding the player, as for a connection that arrived over the network.
        NetworkManager.singleton.OnServerReady(conn);
        NetworkManager.singleton.OnServerAddPlayer(conn);
        Engine.Run(1);
        return conn;
    }

    /// <summary>The player of <paramref name="conn"/> creates a match on the first campaign and deploys a Vanguard at (0,2).</summary>
    public static BattleInstance DeployVanguard(NetworkConnectionToClient conn)
    {
        var player = conn.identity.GetComponent<TacticsPlayer>();
        player.CmdCreateMatch(LobbyService.Instance.AvailableCampaigns[0].name);
        Engine.Run(2);
        player.CmdDeployPersistentUnit(new Vector2Int(0, 2), "Vanguard", "");
        Engine.Run(2);
        // The authenticator leaves the connection's PlayerId in authenticationData.
        return MatchService.Instance.GetMatchOfPlayer((PlayerId)conn.authenticationData).CurrentBattle;
    }
}
