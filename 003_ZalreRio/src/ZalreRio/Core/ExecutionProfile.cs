namespace ZalreRio.Core
{
    /// <summary>How a tool mode's process runs by default: in the background (lowered priority) and/or in a visible window.</summary>
    public class ExecutionProfile
    {
        public bool Background { get; set; }
        public bool Visible { get; set; }
    }
}
