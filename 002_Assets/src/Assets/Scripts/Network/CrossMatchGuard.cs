using Mirror;
using UnityEngine;

namespace TacticsGame.Network
{
    /// <summary>
    /// Battle-level guard for <c>NetworkServer.spawned</c> lookups.
    ///
    /// Two variants:
    ///   - <see cref="ResolveSameBattleUnit"/>: spawned by netId only. Caller already trusts
    ///     the target reference. Guard: caster and target are in the same battle.
    ///   - <see cref="ResolveOwnedUnitInBattle"/>: spawned by netId + caller's (playerNumber,
    ///     battleId). Used where the caller passes a netId the server has no prior reference to
    ///     trust. Guard: target.PlayerNumber == caller's and target.UnitBattleId == caller's
    ///     battle id, which must be non-zero.
    /// </summary>
    public static class CrossMatchGuard
    {
        /// <summary>
        /// For dispatches where a netId arrives from a trusted internal reference and only needs
        /// a battle-scope guard (<see cref="NetworkUnit.AreInSameBattle"/>).
        /// </summary>
        [Server]
        public static NetworkUnit ResolveSameBattleUnit(uint targetNetId, NetworkUnit caster, string callsite = null)
        {
            if (caster == null)
            {
                Debug.LogWarning($"[CrossMatchGuard] {callsite ?? "?"} rejected — caster is null");
                return null;
            }

            if (!NetworkServer.spawned.TryGetValue(targetNetId, out NetworkIdentity identity) || identity == null)
            {
                Debug.LogWarning($"[CrossMatchGuard] {callsite ?? "?"} rejected — target netId {targetNetId} not spawned");
                return null;
            }

            NetworkUnit target = identity.GetComponent<NetworkUnit>();
            if (target == null)
            {
                Debug.LogWarning($"[CrossMatchGuard] {callsite ?? "?"} rejected — netId {targetNetId} is not a NetworkUnit");
                return null;
            }

            if (!NetworkUnit.AreInSameBattle(caster, target))
            {
                if (caster.UnitBattleId == 0 && target.UnitBattleId == 0)
                    Debug.Log($"[CrossMatchGuard] {callsite ?? "?"} rejected — both caster and target {targetNetId} are uninitialized (startup race)");
                else
                    Debug.LogWarning($"[CrossMatchGuard] {callsite ?? "?"} rejected cross-match — caster battle={caster.UnitBattleId}, target {targetNetId} battle={target.UnitBattleId}");
                return null;
            }

            return target;
        }

        /// <summary>
        /// For dispatches where the caller passes the target netId themselves and the server has
        /// no prior trusted reference. Guard: spawned-lookup AND target.PlayerNumber ==
        /// callerPlayerNumber AND target.UnitBattleId == callerBattleId, with callerBattleId
        /// non-zero. The PlayerNumber check keeps a player from acting with another player's
        /// unit; the battle check is the cross-match isolation half.
        /// </summary>
        [Server]
        public static NetworkUnit ResolveOwnedUnitInBattle(uint targetNetId, int callerPlayerNumber, uint callerBattleId, string callsite = null)
        {
            if (!NetworkServer.spawned.TryGetValue(targetNetId, out NetworkIdentity identity) || identity == null)
            {
                Debug.LogWarning($"[CrossMatchGuard] {callsite ?? "?"} rejected — target netId {targetNetId} not spawned");
                return null;
            }

            NetworkUnit target = identity.GetComponent<NetworkUnit>();
            if (target == null)
            {
                Debug.LogWarning($"[CrossMatchGuard] {callsite ?? "?"} rejected — netId {targetNetId} is not a NetworkUnit");
                return null;
            }

            if (target.PlayerNumber != callerPlayerNumber)
            {
                Debug.LogWarning($"[CrossMatchGuard] {callsite ?? "?"} rejected — caller P{callerPlayerNumber} does not own unit {targetNetId} (owner P{target.PlayerNumber})");
                return null;
            }

            if (callerBattleId == 0 || target.UnitBattleId != callerBattleId)
            {
                Debug.LogWarning($"[CrossMatchGuard] {callsite ?? "?"} rejected cross-match — caller battle={callerBattleId}, unit {targetNetId} battle={target.UnitBattleId}");
                return null;
            }

            return target;
        }
    }
}
