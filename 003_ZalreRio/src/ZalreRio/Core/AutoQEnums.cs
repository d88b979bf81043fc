namespace ZalreRio.Core
{
    /// <summary>
    /// How AutoQ picks from its scored candidates. The first five follow the settings window's
    /// list (Off, Favorites, Weighted, Random, Fresh); None is Off (QueueDriver: it counts as off).
    /// Mix orders picks along the Camelot chain; Automatic resumes the last mode a run used.
    /// </summary>
    public enum AutoQPickMode
    {
        Off = 0,
        Favorites,
        Weighted,
        Random,
        Fresh,
        Mix,
        Automatic,
        None = Off
    }

    /// <summary>What tops up MusicBee's queue when it runs dry (QueueDriver.Effective).</summary>
    public enum QueueDriverMode { Off, AutoQ, TrueShuffle }

    /// <summary>What a radio run is centred on: seed tracks or a mood.</summary>
    public enum RadioSource { Seed, Mood }

    /// <summary>How settled versus fresh a Mood run's seeds are.</summary>
    public enum AutoQFreshness { Settled, Balanced, Fresh }

    /// <summary>The arousal shape of a flow (FlowState, PfsOrderer).</summary>
    public enum FlowKind { Smooth, Wave, Build, WindDown }

    /// <summary>MoodModelSelection.DecideSwitch's answer.</summary>
    public enum MoodModelSwitch { None, NotLoadedYet, Switch }

    /// <summary>Who placed a queued track (QueueProvenance).</summary>
    public enum ProvenanceDriver { User, AutoQ, Radio, Dice, Send, Shuffle }
}
