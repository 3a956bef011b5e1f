/*
 * Declares the AI role enum, whose unset value is Default, and a raw stats struct whose nine
 * fields match DerivedStats in type and order.
 */
using UnityEngine;

namespace TacticsGame.Units.Data
{
    public enum AIRole
    {
        Default,
        Skirmisher,
        Tanker,
        Ranged,
        Healer,
    }

    public struct UnitStats
    {
        public float health;
        public float movementPoints;
        public float actionPoints;
        public int attackRange;
        public int str;
        public int intelligence;
        public int dex;
        public int def;
        public int res;
    }
}
