/*
 * Holds a file name and path as two separately settable strings.
 */
namespace ZalreRio.REST
{
    public class CueFileBlock
    {
        /// <summary>
        /// Both properties start null and are never checked against each other.
        /// </summary>
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }
}
