namespace ZalreRio.Core
{
    // The REST retry pacing the event thread runs:
    // fast retries smooth over a restarting local server;
    // once a window of attempts has found nothing to join, the listen backs off.
    // Attempt numbers are 1-based.
    public static class RestRetrySchedule
    {
        public const int FastMs = 5000;
        public const int SlowMs = 60000;
        public const int FastAttempts = 24;

        // What to do after failed attempt `attempt`: back off to SlowMs once the fast attempts are used up, otherwise continue.
        public static RestRetryStep Next(int attempt)
        {
            // Only attempt 24 itself returns BackOff, after about 24 × 5 s = 120 s of fast
            // retries. Every later attempt returns Continue.
            if (attempt == FastAttempts)
                return RestRetryStep.BackOff;
            return RestRetryStep.Continue;
        }
    }
}
