namespace TacticsGame.Roster
{
    /// <summary>
    /// Archetype-ladder essence cost model.
    ///
    /// Per-stat cost curve:
    ///   cost(s, n) = affinityCost * (n + 1)
    /// where affinityCost is the underlying numeric value of the stat's affinity and n is
    /// the number of points already in stat s. The first extra point costs affinityCost;
    /// the second costs affinityCost * 2; etc.
    /// </summary>
    public static class EssenceCostCurve
    {
        /// <summary>
        /// Cost to buy the (pointsAlreadyInStat + 1)-th point of a stat of this
        /// affinity. Negative point counts are treated as 0.
        /// </summary>
        public static int CostForNextPoint(Affinity affinity, int pointsAlreadyInStat)
        {
            // Clamping means a negative count is priced like zero, so the first point always costs
            // affinityCost rather than zero or less.
            if (pointsAlreadyInStat < 0) pointsAlreadyInStat = 0;
            // Example: an affinity whose value is 3, with 2 points already in the stat, makes the
            // next point cost 3 * 3 = 9.
            return (byte)affinity * (pointsAlreadyInStat + 1);
        }

        /// <summary>
        /// Total cost to buy a bundle of <paramref name="pointCount"/> points in a single
        /// stat from empty. Sums the per-tick cost for indices 0..pointCount-1. Returns 0
        /// for non-positive counts.
        /// </summary>
        public static int TotalCostForPoints(Affinity affinity, int pointCount)
        {
            if (pointCount <= 0) return 0;
            // Sum_{i=0}^{n-1} affinityCost * (i + 1) = affinityCost * n(n+1)/2
            int affinityCost = (byte)affinity;
            // n(n+1) is always even, so the division is exact. Example: value 2 and 3 points gives
            // 2 * 3 * 4 / 2 = 12, the same as 2 + 4 + 6.
            return (affinityCost * pointCount * (pointCount + 1)) / 2;
        }

        /// <summary>
        /// Maximum integer number of points of this affinity purchasable from
        /// <paramref name="essenceAvailable"/>, i.e. the largest n with
        /// <c>affinityCost * n(n+1)/2 &lt;= essenceAvailable</c>, clamped to ≥ 0.
        /// </summary>
        public static int PointsAffordable(Affinity affinity, int essenceAvailable)
        {
            // A non-positive budget returns before the loop, so nothing is bought on zero or debt.
            if (essenceAvailable <= 0) return 0;
            // Walk up from zero until the next point no longer fits.
            int n = 0;
            while (TotalCostForPoints(affinity, n + 1) <= essenceAvailable) n++;
            return n;
        }
    }
}
