/*
 * Tells whether a trait is a Blood trait of a negative rarity; null and Temper traits give false.
 */
namespace TacticsGame.Traits
{
    public static class TraitClassifier
    {
        public static bool IsNegativeBlood(TraitData blood)
        {
            if (blood is null) return false;
            if (blood.Pool != TraitPool.Blood) return false;
            return blood.Rarity == TraitRarity.NegativeCommon
                || blood.Rarity == TraitRarity.NegativeRare;
        }
    }
}
