/*
 * Applies the where-to-use choice when Continue is clicked. The handler gets a plan from
 * SetupTransition for the current mode, the chosen mode and the reservation check on the REST
 * port. It writes the plan's keys into the plugin config, records the new mode, and may then
 * restart the hub, run the elevated add step and start verification. An operation token brackets
 * the whole handler, and a signed restart request is sent from a thread-pool thread.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using PRIVIVIK;

namespace ZalreRio.Shell.Oobe;

// OobeForm's Continue: apply the where-to-use choice as SetupTransition plans it.
internal sealed partial class OobeForm
{
    /// <summary>
    /// When TryBeginOperation refuses, the handler does nothing. The finally returns the token on
    /// every exit path, including early returns and after the awaited elevated step.
    /// </summary>
    private async void OnContinueClick(object? sender, EventArgs e)
    {
        if (!TryBeginOperation(out long token)) return;
        try
        {
            var to = ChosenMode();
            bool reserved;
            // A check that throws counts as not reserved, and the plan is built on that.
            try { reserved = _hasUrlAcl(_restPort); } catch { reserved = false; }
            var plan = SetupTransition.Plan(_currentMode, to, reserved);
            _log.Info("Continue: {0} -> {1} (reserved={2}): allowRemote={3} profile={4} elevatedAdd={5} restart={6}",
                _currentMode, to, reserved, plan.AllowRemote, plan.WriteProfile ? plan.Profile : null, plan.ElevatedAdd, plan.RestartHub);
            _choiceState.Visible = true; _choiceState.ForeColor = TextDim;

            // A no-op plan writes nothing, yet still starts verification for any mode but
            // LocalOnly.
            if (plan.IsNoOp)
            {
                _choiceState.Text = "Nothing to change: ZalreRio is set up for " + SetupModes.Label(to) + ".";
                if (to != SetupMode.LocalOnly) StartVerify();
                return;
            }

            var changes = new Dictionary<string, JsonNode?>();
            if (plan.AllowRemote is bool allow) changes["allowRemote"] = JsonValue.Create(allow);
            // When WriteProfile is set but Profile has no value, a null node is stored for
            // accessProfile. When WriteProfile is false, the key is left out entirely.
            if (plan.WriteProfile) changes["accessProfile"] = plan.Profile is int p ? JsonValue.Create(p) : null;
            // A plan with no keys to write, for example one that only restarts, skips the config
            // write.
            if (changes.Count > 0)
            {
                var path = Program.ResolvePluginConfigPath();
                try { PluginConfigWriter.Apply(path, changes); }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    // After a failed write, _currentMode keeps its old value and neither the
                    // restart nor the elevated step runs.
                    _log.Error("Continue: plugin config write failed ({0}): {1}", path, ex.Message);
                    _choiceState.Text = "Couldn't save the choice (" + path + "): " + ex.Message;
                    return;
                }
            }
            // The mode is recorded only once the config has been saved.
            _currentMode = to;
            _choiceState.Text = "✓  Saved: " + SetupModes.Label(to) + "." + (plan.RestartHub ? " ZalreRio restarts to apply it." : "");

            if (plan.RestartHub) RequestHubRestart();
            if (plan.ElevatedAdd)
            {
                // The form may be closed during the await, so verification starts only if the
                // elevated add succeeded and the form is still alive.
                if (await RunElevatedAddAsync() && !IsDisposed) StartVerify();
            }
            else if (to != SetupMode.LocalOnly) StartVerify();
            // This runs after both branches, including after a failed elevated add.
            OnChoiceChanged();
        }
        finally { CompleteOperation(token); }
    }

    // The plugin rereads its network settings on restart; the request is SAC-signed
    // and goes off the UI thread.
    private void RequestHubRestart()
    {
        // The port is copied now, so the worker uses the port in effect when the restart was asked
        // for.
        var port = _restPort;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // The identity comes from the live config with the port replaced. The signed path
                // is the same path the URL is built from.
                var identity = ZalreRio.Shell.Sac.SacIdentity.For(ShellConfig.Live).WithPort(port);
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var req = new HttpRequestMessage(HttpMethod.Post, identity.UrlFor("/app/restart")) { Content = new StringContent("") };
                ZalreRio.Shell.Sac.SacSigner.Sign(req, identity, "/app/restart", ShellConfig.Live);
                // The request blocks, but on a pool thread with a 5 s timeout. Any status code is
                // only logged, and any failure becomes a warning.
                using var resp = http.SendAsync(req).GetAwaiter().GetResult();
                _log.Info("Continue: hub restart on port {0} answered {1}", port, (int)resp.StatusCode);
            }
            catch (Exception ex)
            {
                _log.Warn("Continue: hub restart on port {0} not reached: {1}", port, ex.Message);
            }
        });
    }
}
