/*
 * Four search matching modes; with no explicit numbers, Strict is 0 and is the default.
 */
namespace MBXU.Search
{
    public enum SearchMode
    {
        Strict,
        Substring,
        Auto,
        Word
    }
}
