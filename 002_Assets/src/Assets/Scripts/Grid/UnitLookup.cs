/*
 * Keeps a set of registered units and answers cell queries by scanning every unit and comparing
 * its current CellPosition, so no position index is stored or needs updating. For that reason the
 * position arguments to Register and Unregister are unused and UpdatePosition does nothing.
 * Lookups cost time in proportion to the number of registered units.
 */
using System.Collections.Generic;
using UnityEngine;
using TurnBasedStrategyFramework.Common.Utilities;
using TacticsGame.Network;

namespace TacticsGame.Grid
{
    /// <summary>
    /// Registry of NetworkUnit instances, queried by cell position.
    /// </summary>
    public class UnitLookup : MonoBehaviour
    {
        /// <summary>
        /// Being a HashSet, registering the same unit twice keeps a single entry.
        /// </summary>
        private readonly HashSet<NetworkUnit> _units = new HashSet<NetworkUnit>();

        public void Register(NetworkUnit unit, Vector2Int _ignored = default)
        {
            if (unit == null) { return; }
            _units.Add(unit);
        }

        public void Unregister(NetworkUnit unit, Vector2Int _ignored = default)
        {
            if (unit == null) { return; }
            _units.Remove(unit);
        }

        public void UpdatePosition(NetworkUnit unit, Vector2Int oldPos, Vector2Int newPos)
        {
            // No-op: linear scan finds the new position naturally.
        }

        public NetworkUnit GetUnitAt(Vector2Int position)
        {
            NetworkUnit match = null;
            foreach (NetworkUnit u in _units)
            {
                // Null entries stay in the set until Unregister or Clear, so every scan must skip
                // them.
                if (u == null) { continue; }
                if (u.CellPosition != position) continue;

                // On a second match, both units' ids are passed to GameInvariants.Require with
                // false, and the first match is returned. HashSet order is unspecified, so which
                // unit counts as first is not fixed.
                if (match != null)
                {
                    GameInvariants.Require(false, $"UnitLookup: multiple units at {position} — " +
                        $"#{match.netId} ({match.name}) AND #{u.netId} ({u.name})");
                    return match;
                }
                match = u;
            }
            return match;
        }

        public NetworkUnit GetUnitAt(IVector2Int gridCoords)
        {
            return GetUnitAt(new Vector2Int(gridCoords.x, gridCoords.y));
        }

        public bool IsCellOccupied(Vector2Int position)
        {
            // Units pending death still count as occupying here, unlike in
            // IsCellOccupiedByLivingUnit.
            return GetUnitAt(position) != null;
        }

        public bool IsCellOccupiedByLivingUnit(Vector2Int position)
        {
            foreach (NetworkUnit u in _units)
            {
                if (u == null || u.IsPendingDeath) { continue; }
                if (u.CellPosition == position) { return true; }
            }
            return false;
        }

        public bool IsCellOccupiedByLivingUnit(IVector2Int gridCoords)
        {
            return IsCellOccupiedByLivingUnit(new Vector2Int(gridCoords.x, gridCoords.y));
        }

        public IEnumerable<NetworkUnit> GetAllUnits()
        {
            // Returns the live set rather than a copy, so registering or unregistering while a
            // caller enumerates it makes the enumeration throw.
            return _units;
        }

        public void Clear()
        {
            _units.Clear();
        }
    }
}
