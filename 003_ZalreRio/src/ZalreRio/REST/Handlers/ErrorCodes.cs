/*
 * Defines string constants used as error codes by several handlers, so each code's spelling lives
 * in one place.
 */
namespace ZalreRio.REST.Handlers
{
    /// <summary>Error codes shared by several handlers.</summary>
    public static class ErrorCodes
    {
        public const string NOT_FOUND = "NOT_FOUND";
        public const string LIST_ERROR = "LIST_ERROR";
        public const string SERVE_ERROR = "SERVE_ERROR";
        public const string INVALID_PATH = "INVALID_PATH";
        public const string INVALID_TYPE = "INVALID_TYPE";
    }
}
