using System;
using TacticsGame.Roster;

namespace Tactics.Tests;

/// <summary>The roster side of <see cref="TempDb"/>: PersistentUnit reads NetworkUnit, so this compiles with the full game only.</summary>
internal sealed partial class TempDb
{
    public SqliteRosterRepository Roster => new SqliteRosterRepository(Factory);
    public SqliteRecruitRollRepository Rolls => new SqliteRecruitRollRepository(Factory);

    public static PersistentUnit Unit(int level = 1, int essence = 0, params (StatType stat, int points)[] allocations)
    {
        var unit = new PersistentUnit
        {
            Guid = Guid.NewGuid().ToString(),
            Name = "Test Unit",
            UnitDataId = "Vanguard",
            Level = level,
            CurrentHealth = 20f,
            TotalEssenceEarned = essence,
        };
        foreach (var (stat, points) in allocations) unit.EssencePointsSpent[stat] = points;
        return unit;
    }
}
