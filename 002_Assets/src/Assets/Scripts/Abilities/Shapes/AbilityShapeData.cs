/*
 * Serializable area-shape settings read by AbilityShapeResolver. Only Ring reads minRadius, and
 * only Custom reads offsets.
 */
using System;
using UnityEngine;

namespace TacticsGame.Abilities.Shapes
{
    [Serializable]
    public class AbilityShapeData
    {
        public AbilityShapeType shape;
        public int radius = 1;
        public int minRadius;
        public bool includeAnchor;
        [Tooltip("For Custom shape only")]
        public Vector2Int[] offsets;
    }
}
