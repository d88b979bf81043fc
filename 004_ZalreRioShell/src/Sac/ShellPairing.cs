/*
 * Pairs this Shell with a hub. PairAsync posts the trimmed code as {"token": …} to the pair route
 * on the configured host and port. It turns the HTTP outcome into a PairResult, and on success it
 * checks the returned secret and stores it under the hub id, host and port. Describe turns each
 * result into a sentence for the user. PromptAndPair takes the code from Ask's dialog, runs
 * PairAsync on the thread pool, then logs the result and shows it as a toast.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZalreRio.Shell.Sac;

/// <summary>
/// The Shell's side of SAC pairing: the code the plugin shows ("Pairing is open. Enter this code
/// in the Shell.") goes to the hub's /system/sac/pair; the secret that comes back is stored with
/// <see cref="ShellSacSecret.Store"/>.
/// </summary>
public static class ShellPairing
{
    public const string PairRoute = "/system/sac/pair";
    private static readonly Logger _log = ShellLog.GetLogger("SAC");

    public static async Task<PairResult> PairAsync(ShellConfig config, string code, string? root = null)
    {
        // The same normalized host and port build the URL and go into the stored secret, so the
        // secret is tied to the endpoint that answered.
        var identity = SacIdentity.For(config);
        int status;
        string body;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Trim drops stray spaces from a pasted code; code must not be null.
            var json = JsonSerializer.Serialize(new { token = code.Trim() });
            using var resp = await http.PostAsync(identity.UrlFor(PairRoute), new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            status = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports its 10 s timeout as TaskCanceledException, so a silent hub ends
            // here as Unreachable. Other exceptions leave the method.
            _log.Warn("Pairing: hub {0} not reached: {1}", identity, ex.Message);
            return PairResult.Unreachable;
        }
        // A 403 whose body carries SAC_PAIRING_REFUSED means a wrong code or too many tries; any
        // other 403 is read as no open pairing window.
        if (status == 403) return body.Contains("SAC_PAIRING_REFUSED") ? PairResult.Refused : PairResult.Closed;
        if (status != 200) { _log.Warn("Pairing: hub {0} answered {1}", identity, status); return PairResult.Unusable; }
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The secret may sit in a "data" envelope or at the root; both shapes are read.
            var data = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            var secretText = data.TryGetProperty("secret", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
            var hubId = data.TryGetProperty("hubId", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null;
            // The secret must decode from base64url to exactly SecretBytes bytes. A missing,
            // non-string or wrong-length value is Unusable and nothing is stored.
            if (secretText is null || !PRIVIVIK.SacStore.TryFromBase64Url(secretText, out var secret) || secret.Length != PRIVIVIK.SacStore.SecretBytes)
                return PairResult.Unusable;
            // A missing hubId is stored as an empty string; a false return from Store becomes
            // NotStored.
            return ShellSacSecret.Store(hubId ?? "", identity.Host, identity.Port, secret, "token", root) ? PairResult.Paired : PairResult.NotStored;
        }
        catch (JsonException) { return PairResult.Unusable; }
    }

    /// <summary>
    /// The default arm covers Unusable and any value not listed.
    /// </summary>
    public static string Describe(PairResult result) => result switch
    {
        PairResult.Paired => "Paired: this Shell now signs its calls to ZalreRio.",
        PairResult.Closed => "No pairing window is open. Open one in ZalreRio's settings on the hub's machine.",
        PairResult.Refused => "That is not the pairing code, or too many have been tried.",
        PairResult.Unreachable => "ZalreRio did not answer.",
        PairResult.NotStored => "The secret could not be stored on this machine; the Shell stays unpaired.",
        _ => "ZalreRio's answer could not be used.",
    };

    /// <summary>A one-line question in a small dialog; null when it is closed or left blank.</summary>
    internal static string? Ask(string title, string question, string button, string answer = "")
    {
        using var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(340, 110), MaximizeBox = false, MinimizeBox = false };
        var code = new TextBox { Bounds = new Rectangle(12, 40, 316, 24), Text = answer };
        var ok = new Button { Text = button, DialogResult = DialogResult.OK, Bounds = new Rectangle(248, 74, 80, 28) };
        form.Controls.AddRange(new Control[] { new Label { Text = question, Bounds = new Rectangle(12, 12, 316, 22) }, code, ok });
        form.AcceptButton = ok;
        // Closing the window gives a result other than OK, so it returns null. The text comes back
        // untrimmed, and PairAsync trims it.
        return form.ShowDialog() == DialogResult.OK && code.Text.Trim().Length > 0 ? code.Text : null;
    }

    /// <summary>The tray's "Pair with hub…": asks for the code, pairs, and says how it went.</summary>
    public static void PromptAndPair(ShellConfig config)
    {
        if (Ask("ZalreRio: pair with hub", "Enter the code ZalreRio shows in its settings:", "Pair") is not string text) return;
        // The request runs off the UI thread. The continuation runs on the default scheduler, so
        // the toast is raised from a pool thread.
        Task.Run(() => PairAsync(config, text)).ContinueWith(t =>
        {
            // Reading Result of a faulted task would rethrow, so a fault is reported as Unusable.
            var result = t.IsFaulted ? PairResult.Unusable : t.Result;
            _log.Info("Pairing with {0}: {1}", SacIdentity.For(config), result);
            Toasted.ToastManager.Instance.TryShowImmediate(new Toasted.ToastMessage
            {
                Title = "ZalreRio pairing",
                Message = Describe(result),
                Type = result == PairResult.Paired ? Toasted.ToastType.Success : Toasted.ToastType.Warning,
            });
        }, TaskScheduler.Default);
    }
}
