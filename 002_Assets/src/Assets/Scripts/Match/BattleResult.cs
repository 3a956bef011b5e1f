using System;

namespace TacticsGame.Match
{
    /// <summary>
    /// Immutable result of a completed battle.
    /// </summary>
    [Serializable]
    public struct BattleResult
    {
        public uint BattleId;

        /// <summary>
        /// 1-based player number of the winner, or 0 if the battle had no winner.
        /// </summary>
        public int WinnerPlayerNumber;

        /// <summary>True if the battle was a PvE match.</summary>
        public bool IsPvE;

        /// <summary>
        /// Total turns this battle ran.
        /// </summary>
        public int TotalTurns;

        /// <summary>
        /// True if <paramref name="playerNumber"/> won, under this result's
        /// reward semantics.
        ///
        /// PvE: any declared winner (<see cref="WinnerPlayerNumber"/> > 0) counts.
        /// PvP: WinnerPlayerNumber equals playerNumber.
        /// </summary>
        public bool IsVictoryFor(int playerNumber)
        {
            // Non-positive player numbers never count as a win, even in PvE with a declared
            // winner.
            if (playerNumber <= 0) return false;
            // In PvE any declared winner counts for every positive player, e.g. WinnerPlayerNumber
            // 1 makes IsVictoryFor(2) true.
            if (IsPvE) return WinnerPlayerNumber > 0;
            return WinnerPlayerNumber == playerNumber;
        }

        /// <summary>
        /// True if this result declares a winner. False on draws and
        /// abandoned battles.
        /// </summary>
        public bool IsVictory => WinnerPlayerNumber > 0;
    }
}
