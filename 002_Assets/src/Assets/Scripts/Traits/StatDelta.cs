namespace TacticsGame.Traits
{
    /// <summary>The stat bonus a unit's Temper trait currently grants (synced to clients).</summary>
    [System.Serializable]
    public struct StatDelta
    {
        /// <summary>
        /// All seven fields are plain ints, so default leaves every stat at 0. Zero returns that
        /// value.
        /// </summary>
        public int Str;
        public int Int;
        public int Dex;
        public int Def;
        public int Res;
        public int Mov;
        public int Range;

        /// <summary>No bonus at all.</summary>
        public static StatDelta Zero => default;

        /// <summary>True when every stat is unchanged.</summary>
        public bool IsZero =>
            Str == 0 && Int == 0 && Dex == 0 && Def == 0 && Res == 0 && Mov == 0 && Range == 0;

        /// <summary>Stat-by-stat sum of two bonuses.</summary>
        public static StatDelta operator +(StatDelta a, StatDelta b)
        {
            // C# adds ints unchecked by default, so a sum past int range wraps around instead of
            // throwing.
            return new StatDelta
            {
                Str = a.Str + b.Str,
                Int = a.Int + b.Int,
                Dex = a.Dex + b.Dex,
                Def = a.Def + b.Def,
                Res = a.Res + b.Res,
                Mov = a.Mov + b.Mov,
                Range = a.Range + b.Range,
            };
        }
    }
}
