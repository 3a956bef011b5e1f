/*
 * Plain mutable record of per-unit turn and kill state, with no behavior of its own.
 */
namespace TacticsGame.Traits
{
    public class TemperContext
    {
        public bool MovedThisTurnAction;
        public int? KilledOnTurn;
        public int OwnTurnsSinceKill;
        public bool FirstKillLanded;
        public bool FirstAllyDied;
        public int CurrentTurn;
    }
}
