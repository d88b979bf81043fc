/*
 * Plain settable data holder: kind, path, args, why, body, say and confirm strings, plus an
 * internal Unavailable flag.
 */
namespace ZalreRio.Core
{
    public sealed class LaunchPlan
    {
        public string Kind { get; set; }
        public string Path { get; set; }
        public string Args { get; set; }
        public string Why { get; set; }

        public string Body { get; set; }
        public string Say { get; set; }
        public string Confirm { get; set; }
        internal bool Unavailable { get; set; }
    }
}
