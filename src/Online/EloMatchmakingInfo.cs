/*
 * Holds ELO matchmaking data: a player rating, lower and upper ratings, a skill-level string, and
 * a suggested-opponents list that starts empty rather than null.
 */
using System.Collections.Generic;

namespace RimChess.Online
{
    /// <summary>
    /// Information about ELO-based matchmaking.
    /// </summary>
    public class EloMatchmakingInfo
    {
        public int PlayerElo { get; set; }
        public int MinElo { get; set; }
        public int MaxElo { get; set; }
        public string SkillLevel { get; set; }
        public List<LeaderboardEntry> SuggestedOpponents { get; set; } = new List<LeaderboardEntry>();
    }
}
