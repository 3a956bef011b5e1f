/*
 * Holds one struct of twelve float weights and five named presets, each built with an object
 * initializer that sets every field; nothing here computes a score, so each value matters only
 * through the code that reads it. Because AIWeights is a struct, reading a preset gives an
 * independent copy, so tuning that copy leaves the shared static readonly preset unchanged.
 */
namespace TacticsGame.AI
{
    // ========================================================================
    //  AI PERSONALITY WEIGHTS — data for the scorer to consume
    // ========================================================================

    /// <summary>
    /// Scorer weights for AI units, with a preset per unit role.
    /// </summary>
    public struct AIWeights
    {
        public float KillBonus;
        public float DamageEfficiency;
        public float FocusFire;
        public float ApproachProgress;
        public float SafetyPenalty;
        /// <summary>
        /// Zero in Default, Tanker and TankerAdvancing; only Skirmisher (20) and Ranged (15) set it
        /// above zero.
        /// </summary>
        public float PositioningBonus;
        public float ChokeBonus;
        public float ChokeRespect;
        public float NoiseScale;
        public float CommitmentPenalty;
        public float CounterstrikePenalty;
        public float ProtecteeDefense;

        /// <summary>
        /// KillBonus is ten times DamageEfficiency here (800 to 80), a ratio every preset keeps
        /// except Ranged (900 to 110).
        /// </summary>
        public static readonly AIWeights Default = new AIWeights
        {
            KillBonus            = 800f,
            DamageEfficiency     = 80f,
            FocusFire            = 80f,
            ApproachProgress     = 10f,
            SafetyPenalty        = 40f,
            PositioningBonus     = 0f,
            ChokeBonus           = 25f,
            ChokeRespect         = 5f,
            NoiseScale           = 8f,
            CommitmentPenalty    = 300f,
            CounterstrikePenalty = 40f,
            ProtecteeDefense     = 1f,
        };

        /// <summary>
        /// Has the largest KillBonus (1200), DamageEfficiency, FocusFire, NoiseScale and
        /// CommitmentPenalty of all presets, plus the highest ChokeRespect (25).
        /// </summary>
        public static readonly AIWeights Skirmisher = new AIWeights
        {
            KillBonus            = 1200f,
            DamageEfficiency     = 120f,
            FocusFire            = 100f,
            ApproachProgress     = 15f,
            SafetyPenalty        = 18f,
            PositioningBonus     = 20f,
            ChokeBonus           = 20f,
            ChokeRespect         = 25f,
            NoiseScale           = 10f,
            CommitmentPenalty    = 400f,
            CounterstrikePenalty = 30f,
            ProtecteeDefense     = 1.2f,
        };

        /// <summary>
        /// Has the lowest SafetyPenalty (5, shared with TankerAdvancing), zero ChokeRespect, and
        /// the highest ChokeBonus (50) and ProtecteeDefense (2).
        /// </summary>
        public static readonly AIWeights Tanker = new AIWeights
        {
            KillBonus            = 600f,
            DamageEfficiency     = 60f,
            FocusFire            = 70f,
            ApproachProgress     = 10f,
            SafetyPenalty        = 5f,
            PositioningBonus     = 0f,
            ChokeBonus           = 50f,
            ChokeRespect         = 0f,
            NoiseScale           = 6f,
            CommitmentPenalty    = 250f,
            CounterstrikePenalty = 20f,
            ProtecteeDefense     = 2f,
        };

        /// <summary>
        /// Differs from Tanker mainly by ApproachProgress 22 instead of 10, the highest of any
        /// preset, while its KillBonus, DamageEfficiency, FocusFire and NoiseScale match Default.
        /// </summary>
        public static readonly AIWeights TankerAdvancing = new AIWeights
        {
            KillBonus            = 800f,
            DamageEfficiency     = 80f,
            FocusFire            = 80f,
            ApproachProgress     = 22f,
            SafetyPenalty        = 5f,
            PositioningBonus     = 0f,
            ChokeBonus           = 45f,
            ChokeRespect         = 0f,
            NoiseScale           = 8f,
            CommitmentPenalty    = 250f,
            CounterstrikePenalty = 20f,
            ProtecteeDefense     = 1.5f,
        };

        /// <summary>
        /// Has the highest SafetyPenalty (80) and CounterstrikePenalty (60), and the only zero
        /// ProtecteeDefense.
        /// </summary>
        public static readonly AIWeights Ranged = new AIWeights
        {
            KillBonus            = 900f,
            DamageEfficiency     = 110f,
            FocusFire            = 90f,
            ApproachProgress     = 8f,
            SafetyPenalty        = 80f,
            PositioningBonus     = 15f,
            ChokeBonus           = 3f,
            ChokeRespect         = 8f,
            NoiseScale           = 8f,
            CommitmentPenalty    = 350f,
            CounterstrikePenalty = 60f,
            ProtecteeDefense     = 0f,
        };
    }
}
