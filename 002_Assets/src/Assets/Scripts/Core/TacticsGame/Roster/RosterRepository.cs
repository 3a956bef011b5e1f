/*
 * Async roster repository contract keyed by PlayerId and unit guid. It reads all units or one,
 * upserts or removes a single unit, and batch-upserts with a bool result. It also saves
 * post-battle upserts and removals in one call, and applies a prestige with seed essence and a new
 * current health.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using TacticsGame.Battle;
using TacticsGame.Persistence;

namespace TacticsGame.Roster
{
    public interface IRosterRepository
    {
        Task<List<PersistentUnit>> GetRosterAsync(PlayerId playerId);
        Task<PersistentUnit> GetUnitAsync(PlayerId playerId, string guid);
        Task UpsertUnitAsync(PlayerId playerId, PersistentUnit unit);
        Task RemoveUnitAsync(PlayerId playerId, string guid);
        Task<bool> UpsertUnitsBatchAsync(PlayerId playerId, IReadOnlyList<PersistentUnit> units);
        Task SavePostBattleAtomicAsync(PlayerId playerId, IReadOnlyList<PersistentUnit> upserts, IReadOnlyList<string> removeGuids);
        Task<bool> ApplyPrestigeAsync(PlayerId playerId, string guid, int seedEssence, float newCurrentHealth);
    }
}
