// Stand-in for TurnBasedStrategyFramework.Common.Units.UnitAttackedEventArgs (Turn Based Strategy Framework), written for this project's callers.
using System;

namespace TurnBasedStrategyFramework.Common.Units
{
    /// <summary>An attack landed: who was hit, who hit, and for how much (argument order as the project passes it).</summary>
    public class UnitAttackedEventArgs : EventArgs
    {
        public UnitAttackedEventArgs(IUnit defender, IUnit attacker, float damage)
        {
            Defender = defender;
            Attacker = attacker;
            Damage = damage;
        }

        public IUnit Defender { get; }
        public IUnit Attacker { get; }
        public float Damage { get; }
    }
}
