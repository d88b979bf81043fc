/*
 * Guest route access levels 0 to 2; Refused is an alias of None.
 */
using System.Collections.Concurrent;
using MBXU;
using ZalreRio.REST.ARiA;
namespace ZalreRio.REST.Routing
{
    public enum GuestRouteAccess
    {
        None = 0,
        Refused = None,

        Bootstrap = 1,

        Authenticated = 2,
    }

}
