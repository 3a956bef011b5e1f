using System.Collections.Generic;
using UnityEngine;
using TacticsGame.Units.Data;

namespace TacticsGame.Roster
{
    /// <summary>
    /// Stored record of an in-flight recruit roll: the player, the recruit token,
    /// the rolled options and when the roll happened.
    /// </summary>
    public sealed class StoredRecruitRoll
    {
        public string PlayerId;
        public string RecruitToken;
        /// <summary>
        /// Public fields with no initializers, so Options stays null until a caller assigns a list.
        /// </summary>
        public List<RecruitOption> Options;
        public bool IsHighRoll;
        // Roll timestamp (UTC) as text; may be null when the roll carried none.
        public string RolledAtUtc;
    }
}
