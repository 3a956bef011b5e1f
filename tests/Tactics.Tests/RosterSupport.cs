using System;
using Mirror;
using TacticsGame.Persistence;
using TacticsGame.Roster;
using UnityEngine;

namespace Tactics.Tests;

/// <summary>The roster side of <see cref="TempDb"/>: PersistentUnit reads NetworkUnit, so this compiles with the full game only.</summary>
internal sealed partial class TempDb
{
    /// <summary>
    /// Each access builds a new repository over the same factory, so no state is held between
    /// calls.
    /// </summary>
    public SqliteRosterRepository Roster => new SqliteRosterRepository(Factory);
    public SqliteRecruitRollRepository Rolls => new SqliteRecruitRollRepository(Factory);

    /// <summary>
    /// Defaults are a level-1 Vanguard with 20 health, no essence and a fresh guid.
    /// </summary>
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
        // If a stat is listed twice, the later points overwrite the earlier ones.
        foreach (var (stat, points) in allocations) unit.EssencePointsSpent[stat] = points;
        return unit;
    }
}

/// <summary>The server's roster service as the scene holds it, started as the host starts it (server active), on this run's HOME.</summary>
internal static class ServerRoster
{
    private static readonly object _gate = new object();

    public static RosterService Service()
    {
        // The lock stops test classes running in parallel from creating two services.
        lock (_gate)
        {
            // The server listens before the service is created, so the service starts as on the
            // host, with the server active.
            NetworkServer.Listen(1);
            // An existing Instance is reused, so every caller gets the same service and database.
            if (RosterService.Instance == null) new GameObject("Services").AddComponent<RosterService>();
            return RosterService.Instance;
        }
    }

    /// <summary>The roster table the service reads, through the game's own config and repository.</summary>
    public static SqliteRosterRepository Roster => new SqliteRosterRepository(PersistenceConfig.FromCommandLine().CreateConnectionFactory());
}
