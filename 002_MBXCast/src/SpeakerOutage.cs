using System.Threading.Tasks;

namespace MBXCast
{
    /// <summary>Log levels in rising order: a line is written when its level is at least the effective one.</summary>
    public enum CastLogLevel { Trace, Debug, Info, Warn, Error }

    /// <summary>What a "Try again" press on the speaker prompt came to.</summary>
    public enum TryAgainOutcome { Refused, Sent, NoOutage, OutputChanged, SpeakerBack, OtherCastLive, Occupied }

    /// <summary>One episode of the preferred speaker not being found.</summary>
    public sealed class SpeakerOutage
    {
        public SpeakerOutage(long episode, string speaker)
        {
            Episode = episode;
            Speaker = speaker;
        }

        public long Episode { get; }
        public string Speaker { get; }
    }

    /// <summary>The outage source the panel and the speaker prompt work with (the output adapter).</summary>
    public interface ISpeakerOutage
    {
        SpeakerOutage Outage { get; }
        Task<TryAgainOutcome> TryAgainAsync();
        string[] OutputChoices();
        string PreviousOutput();
        bool ChangeOutput(string name);
        bool MarkPrompted(long episode);
        bool CastPressed();
    }
}
