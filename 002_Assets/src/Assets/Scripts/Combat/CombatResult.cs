using System;
using System.Collections.Generic;
using Mirror;
using TacticsGame.Network;

namespace TacticsGame.Combat
{
    /// <summary>
    /// Result of a combat session.
    /// </summary>
    [Serializable]
    public struct CombatResult
    {
        /// <summary>Winning player's number.</summary>
        public int WinnerPlayerNumber;

        /// <summary>Per-unit rewards: one entry per unit with its progression (kills, XP, leveling).</summary>
        public List<UnitCombatResult> UnitResults;

        /// <summary>True if this was a PvE (vs AI) match.</summary>
        public bool IsPvE;

        /// <summary>True if there's a next campaign map available.</summary>
        public bool HasNextMap;

        /// <summary>True if this battle ends at a checkpoint (player can save/quit).</summary>
        public bool IsCheckpoint;

        /// <summary>0-based index of the current campaign map.</summary>
        public int CurrentMapIndex;

        /// <summary>Total number of maps in the campaign.</summary>
        public int TotalMaps;

        /// <summary>True if the given player won this battle.</summary>
        public bool IsVictoryFor(int playerNumber)
        {
            // Player numbers here start at 1, so 0 or below is never a victory.
            if (playerNumber <= 0) return false;

            // PvE: any player winner counts as a victory for the players.
            if (IsPvE) return WinnerPlayerNumber > 0;

            // In PvP only the exact winner gets a victory; in PvE any positive winner counts for
            // every player.
            return WinnerPlayerNumber == playerNumber;
        }
    }

    /// <summary>
    /// Mirror serialization for CombatResult.
    /// </summary>
    public static class CombatResultSerializer
    {
        public static void WriteCombatResult(this NetworkWriter writer, CombatResult value)
        {
            // Mirror reads fields in the order they were written, so this sequence must match
            // ReadCombatResult field for field.
            writer.WriteInt(value.WinnerPlayerNumber);
            writer.WriteBool(value.IsPvE);
            writer.WriteBool(value.HasNextMap);
            writer.WriteBool(value.IsCheckpoint);
            writer.WriteInt(value.CurrentMapIndex);
            writer.WriteInt(value.TotalMaps);
            var units = value.UnitResults;
            // A null list is sent as count 0, so the receiver always gets an empty list, never
            // null.
            writer.WriteInt(units?.Count ?? 0);
            if (units != null)
            {
                foreach (var u in units)
                {
                    // The per-unit field order must match the reader's UnitCombatResult
                    // initializer exactly.
                    writer.WriteUInt(u.NetId);
                    writer.WriteInt(u.PlayerNumber);
                    // A null name is sent as an empty string, so it arrives as "" rather than
                    // null.
                    writer.WriteString(u.DisplayName ?? "");
                    writer.WriteInt(u.Kills);
                    writer.WriteInt(u.XPEarned);
                    writer.WriteBool(u.Survived);
                    writer.WriteBool(u.LeveledUp);
                    writer.WriteInt(u.NewLevel);
                }
            }
        }

        public static CombatResult ReadCombatResult(this NetworkReader reader)
        {
            int winner = reader.ReadInt();
            // A negative winner is rejected before any other field is read.
            GameInvariants.Require(winner >= 0,
                () => $"CombatResult: WinnerPlayerNumber must be >= 0, got {winner}");
            var value = new CombatResult
            {
                WinnerPlayerNumber = winner,
                IsPvE = reader.ReadBool(),
                HasNextMap = reader.ReadBool(),
                IsCheckpoint = reader.ReadBool(),
                CurrentMapIndex = reader.ReadInt(),
                TotalMaps = reader.ReadInt(),
                UnitResults = new List<UnitCombatResult>()
            };
            // The reader relies on the writer's count prefix; a count of 0 leaves UnitResults as
            // an empty list.
            int unitCount = reader.ReadInt();
            for (int i = 0; i < unitCount; i++)
            {
                value.UnitResults.Add(new UnitCombatResult
                {
                    NetId = reader.ReadUInt(),
                    PlayerNumber = reader.ReadInt(),
                    DisplayName = reader.ReadString(),
                    Kills = reader.ReadInt(),
                    XPEarned = reader.ReadInt(),
                    Survived = reader.ReadBool(),
                    LeveledUp = reader.ReadBool(),
                    NewLevel = reader.ReadInt()
                });
            }
            return value;
        }
    }
}
