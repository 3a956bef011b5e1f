using System;

namespace TacticsGame.Network.Identity
{
    /// <summary>
    /// Pure token-mint + constant-time-compare helpers for the
    /// server-owned <c>StoredRecruitRoll.RecruitToken</c> rail.
    /// </summary>
    public static class RecruitTokenGate
    {
        /// <summary>
        /// Format of every token emitted by <see cref="Mint"/>: 32 hex
        /// characters (16 random bytes).
        /// </summary>
        public const string TokenFormatHint = "GUID-N (32 hex chars)";

        /// <summary>
        /// Mint a fresh per-snapshot token. Uses
        /// <see cref="Guid.NewGuid"/> formatted with the "N" specifier
        /// (no hyphens), giving exactly 32 lowercase hex chars.
        /// Never returns null or empty.
        /// </summary>
        public static string Mint()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Constant-time string equality. Both inputs must be non-null
        /// and have identical length to return true; otherwise this
        /// returns false without short-circuiting on the first
        /// mismatching character (defence in depth against
        /// timing-side-channel attempts on a forged token).
        /// </summary>
        public static bool Validate(string expectedToken, string suppliedToken)
        {
            // A null or empty expected token never validates, so an unset token cannot be matched
            // by an empty supplied one.
            if (string.IsNullOrEmpty(expectedToken)) return false;
            if (string.IsNullOrEmpty(suppliedToken)) return false;
            if (expectedToken.Length != suppliedToken.Length) return false;

            int diff = 0;
            for (int i = 0; i < expectedToken.Length; i++)
            {
                // OR-ing each XOR means every character pair is compared with no early exit; diff
                // ends at 0 only if all pairs were equal.
                diff |= expectedToken[i] ^ suppliedToken[i];
            }
            return diff == 0;
        }
    }
}
