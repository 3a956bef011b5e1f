/*
 * Serializable per-unit battle outcome: owner, kills, XP earned, survival, and any level-up with
 * its new level.
 */
namespace TacticsGame.Combat
{
    [System.Serializable]
    public struct UnitCombatResult
    {
        public uint NetId;
        public int PlayerNumber;
        public string DisplayName;
        public int Kills;
        public int XPEarned;
        public bool Survived;
        public bool LeveledUp;
        public int NewLevel;
    }
}
