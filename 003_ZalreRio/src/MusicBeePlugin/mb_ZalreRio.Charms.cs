/*
 * Ties charms into the plugin. StartCharms installs the grant-prompt asker and the Settings
 * pairing source, then loads every charm manifest and adds the Tools-menu entries MenuPlan groups
 * for them. A click re-reads its charm through the registry, then launches it or opens its hub
 * page, and reports the outcome to the log and to MusicBee's background message. AskShell sends
 * the grant prompt through ShellRequest and keeps the request's nonce registered with the shared
 * PromptWaiter for the length of the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using PRIVIVIK;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    // Charms in the plugin: the runtime grant prompt, asked through the Shell's /meta/notify with a
    // signed grant-prompt and answered signed (GrantPrompt.Asker); the Settings window's Shell pairing;
    // and the Tools-menu entries charms declare (MenuPlan), each click resolved by re-reading its charm.
    public partial class Plugin
    {
        /// <summary>
        /// Shell answers are read with case-insensitive property names.
        /// </summary>
        private static readonly JsonSerializerOptions AnswerJson = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// One waiter for every prompt this instance sends; it tracks which nonces are expected.
        /// </summary>
        private readonly PromptWaiter _prompts = new PromptWaiter();

        /// <summary>
        /// Derived from the settings path on each read, so it needs _controller.
        /// </summary>
        private string CharmsFolder => Path.Combine(Path.GetDirectoryName(_controller!.Settings.SettingsPath), "charms");

        private void StartCharms()
        {
            // Once the lifetime is missing or closed, the asker returns NotAsked without
            // contacting the Shell.
            GrantPrompt.Asker = request => _lifetime == null || _lifetime.Lifecycle.IsClosed
                ? GrantPromptOutcome.NotAsked : AskShell(_controller!.Settings, request, _prompts);
            SettingsForm.PairingSource = () => _controller?.Server?.Pairing;
            // The asker and pairing source are set before this check, so a host without menu
            // support still gets prompts.
            if (_api.MB_AddMenuItem == null) return;
            // Read once and captured by every click handler. A later change to the setting does
            // not reach entries already added.
            bool require = _controller!.Settings.RequireCharmRegistration;
            List<CharmManifest> charms;
            // A load failure only skips the menu entries; the prompt hooks above stay set.
            try { charms = CharmLoader.LoadAllUnfiltered(CharmsFolder); }
            catch (Exception ex)
            {
                Log.Warn("Charm menu entries not added: {Message}", ex.Message);
                return;
            }
            // A single-item group uses the group path itself. Otherwise the label becomes a
            // sub-item with slashes replaced by spaces, so "A/B" gives "group/A B" rather than a
            // deeper menu level.
            foreach (MenuGroup group in MenuPlan.Group(MenuPlan.Build(charms, require)))
                foreach (MenuRegistration entry in group.Items)
                {
                    MenuRegistration reg = entry;
                    string path = group.IsSingleItem ? group.Path : group.Path + "/" + reg.EntryLabel.Replace('/', ' ').Replace('\\', ' ');
                    _api.MB_AddMenuItem(path, "ZalreRio: " + reg.EntryLabel, (sender, e) => ClickCharmEntry(reg, require));
                }
        }

        // Re-reads the charm at the click: only a charm still active is acted on, by the launch verb or its hub page.
        private void ClickCharmEntry(MenuRegistration reg, bool requireRegistration)
        {
            // The lookup reads the registry at click time, so a charm removed or deactivated since
            // startup is refused.
            MenuClickPlan plan = MenuPlan.ResolveClick(reg, id => CharmRegistry.TryGet(CharmsFolder, id), requireRegistration);
            if (plan.IgnoredLaunchTarget != null)
                Log.Warn("Charm {Id}: entry '{Label}' names '{Target}' after launch; only the manifest's launch target is launched", reg.CharmId, reg.EntryLabel, plan.IgnoredLaunchTarget);
            // A refusal wins. Otherwise the charm is launched or its page is opened, and a page
            // lookup that finds no page becomes the "does not carry out" message.
            string said = plan.Refusal ?? (plan.Launch ? LaunchCharm(plan.Charm!) : OpenCharmPage(plan.Charm!, new[] { reg.Action })
                ?? "'" + reg.EntryLabel + "' of " + reg.CharmId + " declares '" + reg.Action + "', which the menu does not carry out");
            Log.Info("Charm menu {Id}/{Label}: {Said}", reg.CharmId, reg.EntryLabel, said);
            // The message also reaches MusicBee's status text when the host provides that call.
            _api.MB_SetBackgroundTaskMessage?.Invoke("ZalreRio: " + said);
        }

        // The manifest's launch target, else its fallback, each under the launch allow-list; a charm
        // with neither opens its hub page (an action "webapp /pages/...") in the browser.
        private string LaunchCharm(CharmManifest charm)
        {
            HubSettings settings = _controller!.Settings;
            // Blank targets are dropped. The launch target is tried before the fallback.
            string[] targets = new[] { charm.Launch, charm.LaunchFallback }.Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
            if (targets.Length == 0)
                return OpenCharmPage(charm, new[] { charm.Action }.Concat((charm.Expand ?? new List<CharmAction>()).Where(a => a != null).Select(a => a.Action)))
                    ?? charm.Id + " has nothing this menu can launch";
            foreach (string target in targets)
            {
                // A target refused by the allowed-scheme list is logged and skipped.
                string refusal = CharmManagerViewModel.LaunchRefusal(target, settings.CharmLaunchAllowedSchemes);
                if (refusal != null)
                {
                    Log.Warn("Charm {Id}: {Refusal}", charm.Id, refusal);
                    continue;
                }
                try
                {
                    // The first target that starts returns at once. The Process handle, if any, is
                    // disposed immediately.
                    Process.Start(new ProcessStartInfo(target.Trim()) { UseShellExecute = true })?.Dispose();
                    return charm.Id + " launched " + target.Trim();
                }
                catch (Exception ex) { Log.Warn("Charm {Id}: launching {Target} failed: {Message}", charm.Id, target, ex.Message); }
            }
            // Reached when every target was refused or threw.
            return charm.Id + ": neither launch target could be launched";
        }

        // The first "webapp /pages/..." of the actions, opened on this hub in the browser; null when there is none.
        private string? OpenCharmPage(CharmManifest charm, IEnumerable<string?> actions)
        {
            // Takes the first action that starts with "webapp /" after trimming; the match is
            // ordinal and case-sensitive. Substring(7) keeps the path, so "webapp /pages/x" gives
            // "/pages/x".
            string? page = actions.Where(a => a != null && a.Trim().StartsWith("webapp /", StringComparison.Ordinal))
                .Select(a => a!.Trim().Substring(7).Trim()).FirstOrDefault();
            if (page == null) return null;
            // The page is opened on this hub over loopback at the REST port.
            string url = "http://127.0.0.1:" + _controller!.Settings.RestPort + page;
            // A failure to open returns a message rather than null, so the caller reports it
            // instead of "does not carry out".
            try { Process.Start(url); }
            catch (Exception ex) { return charm.Id + ": " + url + " could not be opened: " + ex.Message; }
            return charm.Id + " opened " + url;
        }

        // The Shell is where ShellAddressRules puts it. A hub without a secret asks only a Shell on this machine and takes
        // an unsigned answer; a paired hub signs the request and takes only an answer signed back.
        internal static GrantPromptOutcome AskShell(HubSettings settings, GrantPromptRequest request, PromptWaiter waiter)
        {
            bool paired = SacSecret.TryCurrent(settings.HubId, out byte[] secret);
            ShellTarget shell = ShellAddressRules.Resolve(settings.ShellAddress, settings.RestPort);
            // An unpaired hub with a Shell that is not on loopback returns NotAsked without
            // sending anything.
            if (!paired && !SacPushRules.IsLoopback(shell.Host))
            {
                Log.Info("Grant prompt for {Id} not sent: the Shell at {Host} is not on this machine and this hub is not paired", request.CharmId, shell.Host);
                return GrantPromptOutcome.NotAsked;
            }
            string body = JsonSerializer.Serialize(new NotifyPayload
            {
                Kind = NotifyKinds.GrantPrompt, Nonce = request.Nonce, TimeoutMs = request.TimeoutMs, Tier = request.Tier,
                CharmId = request.CharmId, CharmLabel = request.CharmLabel, Capability = request.Capability,
                CapabilityName = request.CapabilityName, Agreeing = request.Agreeing, Target = request.Target, Rationale = request.Rationale
            });
            // The nonce is expected before the request goes out, and the finally clause always
            // forgets it, on success, refusal or exception.
            waiter.Expect(request.Nonce);
            try
            {
                (int status, string? text) = ShellRequest(settings, SacNotifyContract.Method, SacNotifyContract.Path, body,
                    Math.Min(Math.Max(request.TimeoutMs, 5000), 120000) + 5000);
                // A status of 0 means the Shell gave no answer. Any status other than 200 counts
                // as not asked.
                if (status != 200)
                {
                    Log.Info("Grant prompt for {Id}: the Shell at {Host}:{Port} was not reached or refused it ({Status})", request.CharmId, shell.Host, shell.Port, status);
                    return GrantPromptOutcome.NotAsked;
                }
                var answer = JsonSerializer.Deserialize<NotifyAnswer>(text!, AnswerJson);
                // A signature mismatch is only logged here; Accept decides the outcome.
                if (GrantAnswerRules.SignatureDisagrees(secret, request.Nonce, answer))
                    Log.Warn("Grant prompt for {Id}: the Shell's answer is signed with another key; taken as no answer", request.CharmId);
                return GrantAnswerRules.Accept(secret, request.Nonce, answer, paired, waiter.TryAccept);
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                Log.Info("Grant prompt for {Id}: the Shell's answer was not read: {Message}", request.CharmId, ex.Message);
                return GrantPromptOutcome.NotAsked;
            }
            finally { waiter.Forget(request.Nonce); }
        }
    }
}
