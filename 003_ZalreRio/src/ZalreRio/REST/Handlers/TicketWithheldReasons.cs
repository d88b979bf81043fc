/*
 * Withheld-ticket reason codes; the only one is the compile-time string "caller-unresolved".
 */
using MBXU;
using ZalreRio.Core.CustomFields;
using ZalreRio.Core.Edges;
using ZalreRio.Core;
namespace ZalreRio.REST.Handlers
{
    public static class TicketWithheldReasons
    {
        public const string CallerUnresolved = "caller-unresolved";
    }
}
