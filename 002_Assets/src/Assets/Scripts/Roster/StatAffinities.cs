/*
 * Stores one Affinity for each of six stats, read by StatType through For, with Default as a
 * uniform starting value.
 */
using System;
using TacticsGame.Battle;
using UnityEngine;

namespace TacticsGame.Roster
{
    [Serializable]
    public struct StatAffinities
    {
        public Affinity str;
        public Affinity intelligence;
        public Affinity dex;
        public Affinity def;
        public Affinity res;
        public Affinity hp;

        /// <summary>
        /// Any StatType outside the six listed cases falls back to Tertiary instead of throwing.
        /// </summary>
        public Affinity For(StatType stat) => stat switch
        {
            StatType.Str => str,
            StatType.Intelligence => intelligence,
            StatType.Dex => dex,
            StatType.Def => def,
            StatType.Res => res,
            StatType.Hp => hp,
            _ => Affinity.Tertiary,
        };

        /// <summary>
        /// Each read builds a new struct with all six fields set to Secondary.
        /// </summary>
        public static StatAffinities Default => new StatAffinities
        {
            str = Affinity.Secondary,
            intelligence = Affinity.Secondary,
            dex = Affinity.Secondary,
            def = Affinity.Secondary,
            res = Affinity.Secondary,
            hp = Affinity.Secondary,
        };
    }
}
