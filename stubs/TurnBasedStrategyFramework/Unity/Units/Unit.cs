// Stand-in for TurnBasedStrategyFramework.Unity.Units.Unit (Turn Based Strategy Framework), written for this project's callers.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Controllers;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Extensions;
using TurnBasedStrategyFramework.Unity.Highlighters;
using TurnBasedStrategyFramework.Unity.Utilities;
using UnityEngine;

namespace TurnBasedStrategyFramework.Unity.Units
{
    /// <summary>
    /// A unit on the grid as a component: its cell, its world position (the transform's),
    /// movement rules subclasses refine, cell enter/leave and attack events, and the visual marks.
    /// A mark runs the highlighter assigned to it; with none assigned there is nothing to show and it completes at once.
    /// </summary>
    public class Unit : MonoBehaviour, IUnit
    {
        private ICell _currentCell;

        /// <summary>World units per second when walking from cell to cell.</summary>
        public float MovementAnimationSpeed = 5f;

        /// <summary>Effect played by <see cref="MarkAsDestroyed"/>.</summary>
        public Highlighter MarkAsDestroyedFn;

        /// <summary>Raised when the unit leaves a cell while moving.</summary>
        public event EventHandler<UnitChangedGridPositionEventArgs> UnitLeftCell;

        /// <summary>Raised when the unit enters a cell while moving.</summary>
        public event EventHandler<UnitChangedGridPositionEventArgs> UnitEnteredCell;

        /// <summary>Raised when an attack by or on this unit lands.</summary>
        public event EventHandler<UnitAttackedEventArgs> UnitAttacked;

        public virtual ICell CurrentCell
        {
            get => _currentCell;
            set => _currentCell = value;
        }

        /// <summary>The unit's world position: its transform's position.</summary>
        public IVector3 WorldPosition
        {
            get => transform.position.ToIVector3();
            set
            {
                if (value != null) transform.position = value.ToVector3();
            }
        }

        /// <summary>Gets the unit ready on its grid: it is listed on its current cell, which becomes taken.</summary>
        public virtual void Initialize(IGridController gridController)
        {
            var cell = CurrentCell;
            if (cell == null) return;
            if (!cell.CurrentUnits.Contains(this)) cell.CurrentUnits.Add(this);
            cell.IsTaken = true;
        }

        /// <summary>Whether the unit may end a move on the cell.</summary>
        public virtual bool IsCellMovableTo(ICell cell) => cell != null && !cell.IsTaken && cell.MovementCost < 1000f;

        /// <summary>Whether the unit may step from source to destination.</summary>
        public virtual bool IsCellTraversable(ICell source, ICell destination) => destination != null && destination.MovementCost < 1000f;

        /// <summary>Cost of stepping from source to destination: the destination's entry cost.</summary>
        public virtual float GetMovementCost(ICell source, ICell destination) => destination?.MovementCost ?? float.MaxValue;

        public void InvokeUnitLeftCell(UnitChangedGridPositionEventArgs args) => UnitLeftCell?.Invoke(this, args);

        public void InvokeUnitEnteredCell(UnitChangedGridPositionEventArgs args) => UnitEnteredCell?.Invoke(this, args);

        public void InvokeAttacked(UnitAttackedEventArgs args) => UnitAttacked?.Invoke(this, args);

        // Marks. Only the destroyed mark has a highlighter slot in this project (UnitAnimator and the prefab fill it);
        // the other marks have no visual of their own here, so they complete immediately.

        public Task MarkAsSelected() => Task.CompletedTask;

        public Task MarkAsTargetable() => Task.CompletedTask;

        public Task MarkAsMoveAttackTargetable() => Task.CompletedTask;

        public Task UnMark() => Task.CompletedTask;

        public Task MarkAsMoving(ICell source, ICell destination, IEnumerable<ICell> path) => Task.CompletedTask;

        public Task UnMarkAsMoving(ICell source, ICell destination, IEnumerable<ICell> path) => Task.CompletedTask;

        public Task MarkAsAttacking(IUnit target) => Task.CompletedTask;

        public Task MarkAsAttacking(Vector3 targetPosition) => Task.CompletedTask;

        public Task MarkAsDefending(IUnit attacker) => Task.CompletedTask;

        public Task MarkAsDefending(Vector3 attackerPosition) => Task.CompletedTask;

        /// <summary>Plays the destroyed effect (<see cref="MarkAsDestroyedFn"/>) to its end.</summary>
        public Task MarkAsDestroyed() => MarkAsDestroyedFn != null ? MarkAsDestroyedFn.Apply(null) : Task.CompletedTask;
    }
}
