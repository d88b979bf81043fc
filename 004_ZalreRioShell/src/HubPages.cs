using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalreRio.Shell;

public static class HubPages
{
    /// <summary>
    /// Target URL for a logical page, derived from the given host and port.
    /// </summary>
    public static string UrlFor(HubPage page, string host, int port)
    {
        string path = page switch
        {
            HubPage.Home => "/",
            HubPage.Dashboard => "/dashboard",
            HubPage.Diagnostics => "/diag",
            HubPage.Qr => "/system/qr",
            HubPage.Settings => "/pages/settings.html",
            HubPage.Configure => "/pages/config.html",
            _ => "/",
        };
        return $"http://{host}:{port}{path}";
    }

    /// <summary>
    /// Open a logical page in the user's default browser. Returns immediately; the process
    /// launch and any failure happen on a background thread. Never throws.
    /// </summary>
    public static void Open(HubPage page, string host, int port, Action<string>? logInfo, Action<string, string>? logWarn)
    {
        OpenUrl(UrlFor(page, host, port), logInfo, logWarn);
    }

    /// <summary>
    /// Launch an already-built URL in the default browser. Returns immediately with no throw path.
    /// </summary>
    public static void OpenUrl(string url, Action<string>? logInfo, Action<string, string>? logWarn)
    {
        // The task is discarded, so every exception is caught inside it; the caller never waits
        // and nothing escapes.
        _ = Task.Run(() =>
        {
            try
            {
                // UseShellExecute must be true so the URL is handed to the default browser;
                // otherwise Process.Start treats it as an executable path and fails.
                var psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                Process.Start(psi);
                logInfo?.Invoke(url);
            }
            catch (Exception ex)
            {
                logWarn?.Invoke(url, ex.Message);
            }
        });
    }
}
