namespace ZalreRio.REST.Handlers
{
    public static class AutoCalCandidates
    {
        /// <summary>True when (v, a) sits inside the inclusive box.</summary>
        public static bool InBox(double v, double a, double vMin, double vMax, double aMin, double aMax)
        {
            // Both bounds are inclusive, so a point exactly on any edge counts as inside.
            return v >= vMin && v <= vMax && a >= aMin && a <= aMax;
        }
    }
}
