/*
 * Value-type bundle of computed unit stats; health, movement and action points are floats, the
 * rest ints.
 */
using UnityEngine;

namespace TacticsGame.Roster
{
    public struct DerivedStats
    {
        public float MaxHealth;
        public float MovementPoints;
        public float ActionPoints;
        public int AttackRange;
        public int Str;
        public int Intelligence;
        public int Dex;
        public int Def;
        public int Res;
    }
}
