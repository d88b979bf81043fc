using System;
using ZalreRio.Core;

namespace MBXU
{
    /// <summary>The search library's log: its lines go to the hub's log under the "MBXU" category.</summary>
    public static class MbxuLog
    {
        private static readonly Logger _log = HubLogger.GetLogger("MBXU");

        public static void Debug(string message) => _log.Debug(message);
        public static void Info(string message) => _log.Info(message);
        public static void Warn(string message) => _log.Warn(message);
        public static void Warn(Exception ex, string message) => _log.Warn(ex, message);
    }
}
