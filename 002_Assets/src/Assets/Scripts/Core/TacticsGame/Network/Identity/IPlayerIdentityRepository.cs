/*
 * Async contract for player identity: resolve or create a PlayerId from a username, touch the last
 * login, read gold, and grant gold with an int result.
 */
using System.Threading.Tasks;
using TacticsGame.Battle;

namespace TacticsGame.Network.Identity
{
    public interface IPlayerIdentityRepository
    {
        Task<PlayerId> ResolveOrCreateByUsernameAsync(string username);
        Task TouchLastLoginAsync(PlayerId id);
        Task<int> GetGoldAsync(PlayerId id);
        Task<int> GrantGoldAsync(PlayerId id, int amount);
    }
}
