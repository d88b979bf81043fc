/*
 * Holds one guest's reaction tallies by kind plus a total, each as a plain settable property with
 * no logic of its own.
 */
namespace ZalreRio.Core
{
    public class GuestReactionStats
    {
        public string Nickname { get; set; }

        public int FireCount { get; set; }

        public int HeartCount { get; set; }

        public int LikeCount { get; set; }

        public int DislikeCount { get; set; }

        public int BanCount { get; set; }

        public int TotalReactions { get; set; }
    }
}
