using System;

namespace ZalreRio.Core
{
    /// <summary>One guest reaction to a track.</summary>
    public sealed class ReactionEntry
    {
        private static readonly string[] Emojis = { "🔥", "❤️", "👍", "👎", "🚫" };

        public string TrackUrl;
        public ReactionType Type;
        public string Nickname;
        public DateTime Timestamp;
        public string Emoji => Emojis[(int)Type];

        /// <summary>The reaction an emoji (🔥 ❤️ 👍 👎 🚫) or its word (fire/heart/like/dislike/ban) names; null for anything else.</summary>
        public static ReactionType? ParseType(string emoji)
        {
            if (string.IsNullOrEmpty(emoji)) return null;
            int i = Array.IndexOf(Emojis, emoji);
            if (i < 0 && emoji == "❤") i = 1;
            if (i >= 0) return (ReactionType)i;
            return Enum.TryParse(emoji, true, out ReactionType t) && Enum.IsDefined(typeof(ReactionType), t) && !char.IsDigit(emoji[0]) ? t : (ReactionType?)null;
        }
    }

    /// <summary>One guest's reaction counts.</summary>
    public sealed class GuestStats
    {
        public string Nickname;
        public int TotalReactions, FireCount, HeartCount, LikeCount, DislikeCount, BanCount;
    }
}
