/*
 * Async repository contract for a player's stored recruit roll. One call debits gold and stores a
 * roll, and returns a persist outcome. Other calls fetch or delete the roll, or consume it while
 * upserting a unit.
 */
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using TacticsGame.Battle;
using TacticsGame.Persistence;

namespace TacticsGame.Roster
{
    public interface IRecruitRollRepository
    {
        Task<RecruitRollPersistOutcome> DebitGoldAndStoreRollAsync(
            PlayerId playerId,
            int costGold,
            StoredRecruitRoll roll);

        Task<StoredRecruitRoll> GetRollAsync(PlayerId playerId);
        Task DeleteRollAsync(PlayerId playerId);
        Task ConsumeRollAndUpsertUnitAsync(PlayerId playerId, PersistentUnit unit);
    }
}
