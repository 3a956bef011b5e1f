using System.Linq;
using Mirror;

namespace TacticsGame.Network
{
    /// <summary>
    /// The scene's network manager. A dropped connection's battle units lose their
    /// client authority before its objects are destroyed, so they stay in the battle
    /// and a rebind hands them back (<see cref="Battle.BattleInstance.RebindPlayerConnection"/>).
    /// </summary>
    public class TacticsNetworkManager : NetworkManager
    {
        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            foreach (var identity in conn.owned.ToArray())
            {
                if (identity != null && identity.GetComponent<NetworkUnit>() != null)
                    identity.RemoveClientAuthority();
            }
            base.OnServerDisconnect(conn);
        }
    }
}
