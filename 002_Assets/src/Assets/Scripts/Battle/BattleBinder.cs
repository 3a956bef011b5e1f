/*
 * Tracks which battle the local player is in and raises BattleBound when a different non-null
 * battle appears, or BattleCleared when it goes away. Input comes from static player and session
 * events, plus a direct read of the local player's battle context. That direct read runs on
 * StartListening and when the local player becomes ready. _currentBattle is the shared state that
 * filters out repeats.
 */
using System;
using TacticsGame.Network;
using UnityEngine;

namespace TacticsGame.Battle
{
    public class BattleBinder
    {
        /// <summary>
        /// Last battle announced; comparing against it stops the same battle from being bound
        /// twice.
        /// </summary>
        private BattleInstance _currentBattle;

        public event Action<BattleInstance> BattleBound;
        public event Action BattleCleared;

        public void StartListening()
        {
            TacticsPlayer.OnLocalBattleChanged += OnLocalBattleChanged;
            TacticsPlayer.OnLocalPlayerReady += OnLocalPlayerReady;
            TacticsClientSession.SessionReset += OnSessionReset;
            // Binds a battle assigned before these subscriptions without waiting for an event.
            TryImmediateResolve();
        }

        public void StopListening()
        {
            TacticsPlayer.OnLocalBattleChanged -= OnLocalBattleChanged;
            TacticsPlayer.OnLocalPlayerReady -= OnLocalPlayerReady;
            TacticsClientSession.SessionReset -= OnSessionReset;
        }

        private void OnSessionReset()
        {
            // Clears only when something was bound, so repeated resets stay silent.
            if (_currentBattle == null)
            {
                return;
            }

            _currentBattle = null;
            BattleCleared?.Invoke();
        }

        private void OnLocalBattleChanged(BattleInstance battle)
        {
            // Unlike a session reset, a null battle raises BattleCleared even when nothing was
            // bound.
            if (battle == null)
            {
                _currentBattle = null;
                BattleCleared?.Invoke();
                return;
            }

            if (battle == _currentBattle) return;

            Debug.Log($"[BattleBinder] OnLocalBattleChanged - netId={battle.netId}, battleId={battle.BattleId}, pos={battle.transform.position}");
            _currentBattle = battle;
            BattleBound?.Invoke(battle);
        }

        private void OnLocalPlayerReady(TacticsPlayer player)
        {
            TryImmediateResolve();
        }

        /// <summary>
        /// A missing player or context leaves the binding untouched; this path never clears.
        /// </summary>
        private void TryImmediateResolve()
        {
            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null) return;

            BattleInstance battle = localPlayer.BattleContext?.Battle;
            if (battle != null && battle != _currentBattle)
            {
                _currentBattle = battle;
                BattleBound?.Invoke(battle);
            }
        }
    }
}
