namespace ZalreRio.Core
{
    /// <summary>How a runtime grant prompt ended.</summary>
    public enum GrantPromptOutcome
    {
        /// <summary>Nobody was asked (no Shell, prompts off, or an answer that failed its checks).</summary>
        NotAsked,
        /// <summary>The person declined for this session.</summary>
        NotNow,
        /// <summary>The person trusted the charm with the capability.</summary>
        Trusted
    }

    /// <summary>Shows one grant prompt and returns how it ended.</summary>
    public delegate GrantPromptOutcome GrantPromptAsker(GrantPromptRequest request);
}
