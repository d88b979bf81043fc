/*
 * Nested three-value enum on CastCoordinator: Allow, Confirm or Deny.
 */
using System.Text.Json;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        internal enum StartDecision
        {
            Allow,
            Confirm,
            Deny
        }
    }
}
