/*
 * Plain result holder: an update count plus a list of pending names.
 */
using System.Collections.Generic;

namespace ZalreRio.Core
{
    public class SeedResult
    {
        public int Updated { get; set; }

        /// <summary>
        /// Starts as an empty list, so entries can be added without creating one.
        /// </summary>
        public List<string> PendingUserModified { get; set; } = new List<string>();
    }
}
