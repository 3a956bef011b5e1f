using System;
using System.Collections.Generic;
using UnityEngine;

namespace TacticsGame.Traits
{
    /// <summary>
    /// Declarative description of a single trait. Authored as ScriptableObjects under
    /// Resources/Traits/ and loaded by <see cref="TraitDataRegistry"/>.
    ///
    /// A trait is one of:
    ///   - Blood + Common/Uncommon/Rare         → unconditional positive stat shift
    ///   - Blood + NegativeCommon/NegativeRare  → unconditional negative stat shift
    ///   - Temper + Common/Uncommon/Rare        → conditional positive stat shift (gated by <see cref="Trigger"/>)
    ///
    /// Do not pattern-match on field combinations to decide the archetype — use the
    /// <see cref="Pool"/> / <see cref="Rarity"/> / <see cref="Trigger"/> triple directly.
    /// </summary>
    [CreateAssetMenu(menuName = "TacticsGame/Trait Data", fileName = "NewTraitData", order = 2)]
    public class TraitData : ScriptableObject
    {
        [Header("Identification")]
        [Tooltip("Display name shown in UI.")]
        [SerializeField] private string displayName;

        [TextArea(2, 4)]
        [Tooltip("Description shown in trait tooltips.")]
        [SerializeField] private string description;

        [Header("Pool & Rarity")]
        [Tooltip("Blood = always-on passive. Temper = conditional.")]
        [SerializeField] private TraitPool pool;

        [Tooltip("Drop-rate tier for trait rolls.")]
        [SerializeField] private TraitRarity rarity;

        [Header("Conditional (Temper only)")]
        [Tooltip("Conditional gate. Blood traits MUST set this to None.")]
        [SerializeField] private TraitTrigger trigger = TraitTrigger.None;

        [Tooltip("Numeric parameter for triggers that need one (e.g., 0.5 for Berserker, 1 for Protector).")]
        [SerializeField] private float triggerParameter = 0f;

        [Header("Effect")]
        [Tooltip("Stat axes modified while this trait applies. Sum over all modifiers.")]
        [SerializeField] private StatModifier[] statModifiers;

        /// <summary>
        /// The Id is the asset name, so renaming an asset changes its registry key, and lookups by
        /// the old id return null.
        /// </summary>
        public string Id => name;
        /// <summary>
        /// Falls back to the asset name when no display name is authored.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(displayName) ? name : displayName;
        public string Description => description;
        public TraitPool Pool => pool;
        public TraitRarity Rarity => rarity;
        public TraitTrigger Trigger => trigger;
        public float TriggerParameter => triggerParameter;
        /// <summary>
        /// Never null: a missing array reads as an empty list.
        /// </summary>
        public IReadOnlyList<StatModifier> StatModifiers => statModifiers ?? Array.Empty<StatModifier>();
    }
}
