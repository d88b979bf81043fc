using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// Parses a MusicBee player status "Duration" field (current-track length)
    /// into whole seconds.
    ///
    /// <para>Accepts <c>H:M:S</c> or <c>M:S</c>. A value without a colon is
    /// not accepted.</para>
    ///
    /// <para>Returns <c>0</c> for unrecognised input so callers can treat it
    /// as "no reliable reading."</para>
    /// </summary>
    public static class DurationParse
    {
        public static int ToSeconds(string mbDuration)
        {
            if (string.IsNullOrWhiteSpace(mbDuration))
            {
                return 0;
            }

            var parts = mbDuration.Split(':');
            // No colon means one part, so a bare "150" returns 0.
            if (parts.Length < 2)
            {
                return 0;
            }

            int total = 0;
            foreach (var part in parts)
            {
                // Any empty, non-numeric or negative part voids the whole value, so "1::30"
                // returns 0.
                if (!int.TryParse(part.Trim(), out int n) || n < 0)
                {
                    return 0;
                }
                // Each part shifts the total by 60: "1:02:03" is 3723 and "2:30" is 150. A fourth
                // part is accepted and scales again.
                total = total * 60 + n;
            }
            return total;
        }
    }
}
