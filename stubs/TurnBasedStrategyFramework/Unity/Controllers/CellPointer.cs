// Stand-in for the framework's mouse-over-grid input (Turn Based Strategy Framework): turns "cell under the pointer" into cell events.
using TurnBasedStrategyFramework.Common.Cells;

namespace TurnBasedStrategyFramework.Unity.Controllers
{
    /// <summary>
    /// Remembers which cell the pointer is over. Each frame the cell manager reports the cell under the pointer
    /// (or null) and whether the left button went down; this raises CellDehighlighted on the cell left,
    /// CellHighlighted on the cell entered, then CellClicked on the cell under a press.
    /// </summary>
    public sealed class CellPointer
    {
        /// <summary>The cell under the pointer after the last <see cref="Track"/>, or null.</summary>
        public Cell Hovered { get; private set; }

        public void Track(Cell under, bool pressedThisFrame)
        {
            if (!Equals(under, Hovered))
            {
                var left = Hovered;
                Hovered = under;
                left?.RaiseDehighlighted();
                under?.RaiseHighlighted();
            }
            if (pressedThisFrame && under != null)
            {
                under.RaiseClicked();
            }
        }

        /// <summary>Forgets the hovered cell, raising CellDehighlighted on it.</summary>
        public void Reset()
        {
            var left = Hovered;
            Hovered = null;
            left?.RaiseDehighlighted();
        }
    }
}
