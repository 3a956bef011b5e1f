using System;
using System.Collections.Generic;

namespace TacticsGame.Battle
{
    /// <summary>
    /// Request for battle creation.
    /// </summary>
    [Serializable]
    public struct BattleRequest
    {
        public string MapDataId;
        public List<PlayerId> PlayerIds;
        public int MaxPlayers;
        public bool IsPvE;
        public string CampaignId;
        public int CampaignMapIndex;

        /// <summary>
        /// Campaign fields keep their defaults, a null id and index 0. MaxPlayers equals the number
        /// of players in the list.
        /// </summary>
        public static BattleRequest CreatePvP(string mapDataId, PlayerId player1, PlayerId player2)
        {
            return new BattleRequest
            {
                MapDataId = mapDataId,
                PlayerIds = new List<PlayerId> { player1, player2 },
                MaxPlayers = 2,
                IsPvE = false
            };
        }

        /// <summary>
        /// Same shape for PvE: a one-player list, MaxPlayers 1, and campaign fields left at their
        /// defaults.
        /// </summary>
        public static BattleRequest CreatePvE(string mapDataId, PlayerId player)
        {
            return new BattleRequest
            {
                MapDataId = mapDataId,
                PlayerIds = new List<PlayerId> { player },
                MaxPlayers = 1,
                IsPvE = true
            };
        }
    }

    /// <summary>
    /// Per-unit state that survives across turns (kill tracking for Surge,
    /// move tracking for Reaction, ally-death tracking for Last Stand).
    /// </summary>
    internal sealed class BattlePersistentUnitState
    {
        public bool MovedThisTurnAction;       // For Reaction
        /// <summary>
        /// Null means no kill has been recorded for this unit.
        /// </summary>
        public int? KilledOnTurn;              // Turn number on which a kill happened
        public int OwnTurnsSinceKill;          // This unit's own turns since the kill
        public bool FirstAllyDied;             // First-ally-death flag
    }

    // ========================================================================
    //  TRAIT TICK CLOCK — the battle's single turn counter
    // ========================================================================

    /// <summary>
    /// The single trait-clock cursor for an active battle.
    /// </summary>
    public sealed class TraitTickClock
    {
        public int Current;
    }
}
