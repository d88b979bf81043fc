namespace ZalreRio.Core
{
    /// <summary>Who asked for a journalled action.</summary>
    public enum ActionSource
    {
        Unknown,
        Human,
        Api,
        WebUi,
        AutoQ,
        Undo,
        PairedDevice,
    }

    /// <summary>How a journalled action came about: by a person (under any of its names) or automatically.</summary>
    public enum ActionOrigin
    {
        Manual,
        Automatic,
        User = Manual,
        Ui = Manual,
    }
}
