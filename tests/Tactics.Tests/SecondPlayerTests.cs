/*
 * Runs the game in process with a host and extra clients connected by name, and checks from the
 * server side what a second player observes and can do. InProcessGame.Run hosts each scenario,
 * Type drives the host's UI and Connect returns the server's connection for a new client.
 * Engine.Run is called after each command, before its effect is asserted.
 */
using System;
using System.Linq;
using Mirror;
using TacticsGame.Battle;
using TacticsGame.Deployment;
using TacticsGame.Match;
using TacticsGame.Network;
using TacticsGame.Network.Identity;
using UnityEngine;
using UnityEngine.StandIn;

namespace Tactics.Tests;

/// <summary>A second networked player: joining another player's match from the lobby, and a rejoin after a dropped connection.</summary>
[Collection("in-process game")]
public class SecondPlayerTests
{
    static TacticsPlayer Player(NetworkConnectionToClient conn) => conn.identity.GetComponent<TacticsPlayer>();

    /// <summary>
    /// The server keeps each authenticated connection's PlayerId in authenticationData; the cast
    /// throws if it holds anything else.
    /// </summary>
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

            // The command is called straight on bob's player object on the server, and Engine.Run
            // then lets the join finish.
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
            var battle = InProcessGame.DeployVanguard(dora);
            int number = battle.GetPlayerNumber(Id(dora));
            var unit = battle.Units.Single(u => u.PlayerNumber == number);
            // Before the drop the unit's owner connection is dora's; after the new login it must
            // be the new connection, with the same player number.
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

    [Fact]
    public void A_campaigns_next_map_for_one_player_is_not_joinable_once_its_player_is_in()
    {
        InProcessGame.Run(() =>
        {
            // config is the layout's MapConfig, changed below and put back to 2 in the finally.
            var config = TacticsHost.Prefabs.BattleLayout.GetComponent<MapConfig>();
            var ann = InProcessGame.Connect("ann");
            Player(ann).CmdCreateMatch(LobbyService.Instance.AvailableCampaigns.Single(c => c.campaignName == "Long Road").name);
            Engine.Run(2);
            var match = MatchService.Instance.GetMatchOfPlayer(Id(ann));
            Assert.True(match.IsJoinable);

            config.maxPlayers = 1;                                 // the campaign's second map takes one player
            try
            {
                // Ends the first battle as a PvE win for player 1 and continues to the next map,
                // index 1. With its one seat taken by ann, the match is no longer joinable, though
                // it was before.
                match.OnBattleEnded(new BattleResult { WinnerPlayerNumber = 1, IsPvE = true });
                Player(ann).CmdContinue();
                Engine.Run(2);
                Assert.Equal((1, BattleState.Deployment), (match.CurrentBattleIndex, match.CurrentBattle.State));
                Assert.False(match.IsJoinable);
            }
            finally { config.maxPlayers = 2; }
        });
    }
}
