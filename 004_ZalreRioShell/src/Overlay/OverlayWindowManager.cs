using PRIVIVIK;

namespace ZalreRio.Shell.Overlay;

/// <summary>
/// What a source grant authorizes, and for exactly that window id and sender name.
/// </summary>
public sealed class SourceGrant
{
    /// <summary>
    /// The constructor is internal, so only the manager mints grants, and each grant is bound to
    /// one id and sender pair.
    /// </summary>
    internal SourceGrant(string windowId, string senderName, bool allowed, bool raiseOnly)
    {
        WindowId = windowId;
        SenderName = senderName;
        Allowed = allowed;
        RaiseOnly = raiseOnly;
    }

    public string WindowId { get; }

    public string SenderName { get; }

    public bool Allowed { get; }

    internal bool RaiseOnly { get; }

    /// <summary>
    /// Set by OpenSourceOrRaise before it opens anything, so a failing open still uses up the
    /// grant.
    /// </summary>
    internal bool Spent { get; set; }

    /// <summary>Throws unless the grant permits opening the exact authorized pair.</summary>
    public void EnsureAllowed()
    {
        if (!Allowed)
        {
            throw new InvalidOperationException(OverlayWindowManager.SourceDeniedMessage);
        }
    }
}

/// <summary>
/// Owns the currently open overlay windows, keyed by window id. Desired state is declared
/// from the hub's opening screen: <see cref="OverlayWindowManager.Toggle(string, string, int[], int[])"/>
/// opens a window if it's not already up and closes it if it is, matching the "checkbox"
/// behavior of the hub UI. <see cref="OverlayWindowManager.Close(string)"/> and
/// <see cref="OverlayWindowManager.CloseAll"/> are the underlying close primitives.
/// </summary>
public class OverlayWindowManager
{
    public const string SourceDeniedMessage = "Video permission is not granted for this source";
    private static readonly Logger _log = ShellLog.GetLogger("Overlay");
    private readonly IOverlayWindowFactory _factory;
    private readonly Action<string, int[]> _persistBounds;

    // Launcher selection generation: BeginSelection stamps a new batch, and an awaited
    // authorization re-checks it afterwards so a superseded batch does not open anything.
    private long _selectionGeneration;

    public long CurrentSelection => _selectionGeneration;

    /// <summary>
    /// Every plain launcher click and CloseAll bump this value. An authorization that started under
    /// an older value is discarded once it finishes.
    /// </summary>
    public long BeginSelection() => ++_selectionGeneration;

    public bool IsCurrentSelection(long generation) => generation == _selectionGeneration;

    /// <summary>
    /// Ids that differ only in case share one entry here and in _sourceNames, but not in
    /// _nativeCastPages.
    /// </summary>
    private readonly Dictionary<string, IOverlayWindowHandle> _open = new(StringComparer.OrdinalIgnoreCase);

    // Which sender each open source window is actually showing. Used to raise the window
    // that is already up when its source is activated again, instead of opening another one.
    private readonly Dictionary<string, string> _sourceNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _nativeCastPages = new(StringComparer.Ordinal);

    public OverlayWindowManager(IOverlayWindowFactory factory, Action<string, int[]> persistBounds)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _persistBounds = persistBounds ?? throw new ArgumentNullException(nameof(persistBounds));
    }

    /// <summary>
    /// Currently open windows (windowId -> handle). Exposed so callers can send a window
    /// new content when its state changes while it stays open.
    /// </summary>
    public IReadOnlyDictionary<string, IOverlayWindowHandle> OpenWindows => _open;

    /// <summary>
    /// Fires whenever the set of VISIBLE overlay windows may have changed - open/close,
    /// or any window's visibility flip. The payload is the visible ids in <see cref="OpenWindows"/>
    /// order.
    /// </summary>
    public event Action<IReadOnlyList<string>>? VisibleChanged;

    /// <summary>The ids of the overlay windows currently VISIBLE, in open order.</summary>
    public IReadOnlyList<string> VisibleIds()
    {
        var ids = new List<string>();
        foreach (KeyValuePair<string, IOverlayWindowHandle> kv in _open)
        {
            bool visible;
            try
            {
                // A handle that throws while reporting visibility counts as hidden.
                visible = kv.Value.IsVisible;
            }
            catch
            {
                visible = false;
            }

            if (visible)
            {
                ids.Add(kv.Key);
            }
        }

        return ids;
    }

    /// <summary>True if the window id is tracked and currently visible.</summary>
    public bool IsVisible(string windowId)
    {
        if (!_open.TryGetValue(windowId, out IOverlayWindowHandle? handle))
        {
            return false;
        }

        try
        {
            return handle.IsVisible;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Marks a visibility transition of a window; open/close are announced directly.</summary>
    public void NotifyVisibility(string windowId)
    {
        RaiseVisibleChanged();
    }

    private void RaiseVisibleChanged()
    {
        Action<IReadOnlyList<string>>? handler = VisibleChanged;
        if (handler is null)
        {
            return;
        }

        try
        {
            handler(VisibleIds());
        }
        // An observer must not break the caller; its failure is logged rather than swallowed.
        catch (Exception ex)
        {
            _log.Warn("Overlay visible-changed observer threw: {Err}", ex.Message);
        }
    }

    public IOverlayWindowHandle Open(string windowId, string pagePath, int[] bounds)
    {
        // A source window with this id is closed first, so a page open never returns the source
        // handle.
        if (_sourceNames.ContainsKey(windowId))
        {
            Close(windowId);
        }

        // An existing handle is returned without being revealed. Raising is OpenOrRaiseCore's job.
        if (_open.TryGetValue(windowId, out IOverlayWindowHandle? existing))
        {
            return existing;
        }

        IOverlayWindowHandle handle = _factory.Open(windowId, pagePath, bounds);
        _open[windowId] = handle;
        _log.Info("Overlay window opened: {Id} -> {Page}", windowId, NativeCastWindowRequest.ForLog(pagePath));
        // Callers through OpenOrRaiseCore and Toggle raise this again, so observers must tolerate
        // repeated identical payloads.
        RaiseVisibleChanged();
        return handle;
    }

    public IOverlayWindowHandle OpenOrRaiseNativeCast(string windowId, string pagePath,
        int[] anchor, int[]? bounds = null)
    {
        if (!NativeCastWindowRequest.TryGetPort(windowId, out int _) ||
            !NativeCastWindowRequest.IsValidPage(pagePath))
        {
            throw new ArgumentException("Invalid native Cast picker.");
        }

        // Pages are compared ordinally. A retained page is overwritten at the next line even after
        // the window has closed.
        if (_nativeCastPages.TryGetValue(windowId, out string? retainedPage) &&
            retainedPage != pagePath)
        {
            // A different page for the same picker replaces the window.
            Close(windowId);
        }

        _nativeCastPages[windowId] = pagePath;

        // The palette moves only when bounds are given, it is still open, and its bounds differ.
        // Opening fresh uses the bounds directly.
        if (bounds is not null &&
            _open.TryGetValue(windowId, out IOverlayWindowHandle? retained) &&
            !retained.IsClosed &&
            !retained.Bounds.AsSpan().SequenceEqual(bounds))
        {
            // Keep a palette that is still open at the bounds it was asked for.
            retained.MoveTo(bounds);
        }

        return OpenOrRaise(windowId, pagePath, bounds, anchor);
    }

    /// <summary>Opens a window, or raises it if it is already up.</summary>
    /// <param name="windowId">The window id, e.g. <see cref="OverlayViews.Rail"/>.</param>
    /// <param name="pagePath">The page path to load.</param>
    /// <param name="bounds">The saved bounds to restore, or null for the default placement.</param>
    /// <param name="anchor">The checkbox's current bounds, for pop animation.</param>
    public IOverlayWindowHandle OpenOrRaise(
        string windowId,
        string pagePath,
        int[]? bounds = null,
        int[]? anchor = null)
    {
        // This must run before OpenOrRaiseCore. Otherwise that method would find the source handle
        // and raise it instead of opening the page.
        if (_sourceNames.ContainsKey(windowId))
        {
            Close(windowId);
        }

        return OpenOrRaiseCore(windowId, anchor, () => Open(windowId, pagePath, bounds));
    }

    /// <summary>
    /// Asks the hub whether a source may be shown. Open it with
    /// <see cref="OpenSourceOrRaise"/> afterwards.
    /// </summary>
    public async Task<SourceGrant> AuthorizeSourceAsync(string windowId, string senderName)
    {
        // Activating a source that is already up raises THAT window: the window is
        // demonstrably showing this exact sender already, so the hub is not asked.
        if (IsOpenSource(windowId, senderName))
        {
            _log.Debug(
                "Overlay source {Id} is already up showing {Sender}: raise, hub not asked",
                windowId,
                senderName);

            return new SourceGrant(windowId, senderName, allowed: true, raiseOnly: true);
        }

        bool allowed;
        try
        {
            // A throwing or faulted authorization is treated as a denial.
            allowed = await _factory.AuthorizeSourceAsync(windowId, senderName);
        }
        catch (Exception ex)
        {
            _log.Warn("Overlay source authorization failed ({Id}): {Err}", windowId, ex.Message);
            allowed = false;
        }

        return new SourceGrant(windowId, senderName, allowed, raiseOnly: false);
    }

    /// <summary>
    /// The window must be open, not disposed, and showing exactly this sender. Sender names compare
    /// ordinally, while ids compare case-insensitively.
    /// </summary>
    private bool IsOpenSource(string windowId, string senderName) =>
        _open.TryGetValue(windowId, out IOverlayWindowHandle? open) &&
        !open.IsClosed &&
        _sourceNames.TryGetValue(windowId, out string? shown) &&
        shown == senderName;

    /// <summary>
    /// Opens or raises the exact window/sender pair a grant authorized. A grant opens one
    /// window and is then spent: authorize again for another. A grant minted while its window
    /// was already up pairs with raising that window only - the window closing in between
    /// fails the open.
    /// </summary>
    public IOverlayWindowHandle OpenSourceOrRaise(SourceGrant grant, int[]? bounds = null, int[]? anchor = null)
    {
        if (grant is null) throw new ArgumentNullException(nameof(grant));
        grant.EnsureAllowed();
        if (grant.Spent)
        {
            throw new InvalidOperationException("A source grant opens one window; authorize again");
        }

        string windowId = grant.WindowId;
        string senderName = grant.SenderName;

        // A raise-only grant was never checked with the hub, so it cannot open a fresh window.
        if (grant.RaiseOnly && !IsOpenSource(windowId, senderName))
        {
            throw new InvalidOperationException(
                "Source window " + windowId + " closed before it could be raised; authorize again");
        }

        grant.Spent = true;

        // The same id must never show two senders: a grant for a different sender retires
        // whatever the window shows before anything is opened.
        if (_open.ContainsKey(windowId) &&
            (!_sourceNames.TryGetValue(windowId, out string? shownBefore) ||
             shownBefore != senderName))
        {
            Close(windowId);
        }

        // OpenCore does not raise VisibleChanged itself; OpenOrRaiseCore raises it after the
        // reveal.
        return OpenOrRaiseCore(windowId, anchor, () => OpenCore());

        IOverlayWindowHandle OpenCore()
        {
            IOverlayWindowHandle handle = _factory.OpenSource(windowId, senderName, bounds);
            _open[windowId] = handle;
            _sourceNames[windowId] = senderName;
            _log.Info("Overlay source window opened: {Id} -> {Sender}", windowId, senderName);
            return handle;
        }
    }

    private IOverlayWindowHandle OpenOrRaiseCore(
        string windowId,
        int[]? anchor,
        Func<IOverlayWindowHandle> open)
    {
        // A window the user closed down its own X is still tracked here; without dropping
        // it, the next OpenOrRaise would just call Reveal() on the disposed window.
        if (_open.TryGetValue(windowId, out IOverlayWindowHandle? stale) && stale.IsClosed)
        {
            // Only the handle is dropped; any recorded sender for the id is left as it is.
            _open.Remove(windowId);
        }

        // Already up: raise/focus rather than opening a duplicate. A failed raise is logged.
        if (_open.TryGetValue(windowId, out IOverlayWindowHandle? existing))
        {
            try
            {
                existing.Reveal();
            }
            catch (Exception ex)
            {
                _log.Warn("Overlay window raise failed ({Id}): {Err}", windowId, ex.Message);
            }

            return existing;
        }

        // A failure to open propagates to the caller, while a failed reveal is only logged.
        IOverlayWindowHandle handle = open();
        // An anchor pops the new window from it; otherwise it is just revealed.
        try
        {
            if (anchor is not null && anchor.Length == 4)
            {
                handle.PopFrom(anchor);
            }
            else
            {
                handle.Reveal();
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Overlay window reveal failed ({Id}): {Err}", windowId, ex.Message);
        }

        RaiseVisibleChanged();
        return handle;
    }

    /// <summary>
    /// Reloads an already-open window's content WITHOUT closing or reopening it. A no-op
    /// when the window is not open.
    /// </summary>
    public void ReloadIfOpen(string windowId)
    {
        if (!_open.TryGetValue(windowId, out IOverlayWindowHandle? handle))
        {
            return;
        }

        try
        {
            handle.Reload();
        }
        catch (Exception ex)
        {
            _log.Warn("Overlay reload failed ({Id}): {Err}", windowId, ex.Message);
        }
    }

    /// <summary>
    /// Toggles a window as a static "checkbox" on the hub UI: open it if it isn't already
    /// up, close it if it is.
    /// </summary>
    /// <param name="windowId">The window id, e.g. <see cref="OverlayViews.Rail"/>.</param>
    /// <param name="pagePath">The page path to load.</param>
    /// <param name="bounds">The saved bounds to restore, or null for the default placement.</param>
    /// <param name="anchor">The checkbox's current bounds, for pop animation.</param>
    public bool Toggle(
        string windowId,
        string pagePath,
        int[]? bounds = null,
        int[]? anchor = null)
    {
        // The toggle follows visibility, not tracking: an open but hidden window is raised rather
        // than closed.
        if (IsVisible(windowId))
        {
            Close(windowId);
            return false;
        }

        OpenOrRaise(windowId, pagePath, bounds, anchor);
        RaiseVisibleChanged();
        return true;
    }

    /// <summary>
    /// Acts on a launcher checkbox click. <paramref name="additive"/> is ctrl-held: it
    /// suppresses closing the other visible windows. <paramref name="keepId"/> exempts one
    /// window from being closed.
    /// </summary>
    /// <param name="windowId">Window id.</param>
    /// <param name="pagePath">Page path, e.g. <c>BrowseFile.html</c>.</param>
    /// <param name="bounds">Saved bounds to restore, or <c>null</c> for default placement.</param>
    /// <param name="anchor">Anchor bounds for pop animation from the checkbox, or <c>null</c>.</param>
    /// <param name="additive">When true, no other window is closed (ctrl-held).</param>
    /// <param name="keepId">A window exempt from close-others.</param>
    /// <returns>True if the window is now open, false if it was closed.</returns>
    public bool ToggleFromLauncher(
        string windowId,
        string pagePath,
        int[] bounds,
        int[] anchor,
        bool additive,
        string? keepId)
    {
        if (!additive)
        {
            // The generation is bumped before the close check, so even a click that closes a
            // window supersedes pending source authorizations.
            BeginSelection();
        }

        if (IsVisible(windowId))
        {
            Close(windowId);
            return false;
        }

        // Close the other visible windows, except the one exempted by keepId.
        if (!additive)
        {
            // VisibleIds returns a new list, so Close can change _open during this loop.
            foreach (string openId in VisibleIds())
            {
                if (string.Equals(openId, windowId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (keepId is not null &&
                    string.Equals(openId, keepId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Close(openId);
            }
        }

        OpenOrRaise(windowId, pagePath, bounds, anchor);
        RaiseVisibleChanged();
        return true;
    }

    /// <summary>
    /// The source window's checkbox: grant check, then open, as ONE awaited call.
    /// True = the window is up streaming <paramref name="senderName"/>; false = closed or
    /// not opened.
    /// </summary>
    public async Task<bool> ToggleSourceFromLauncherAsync(
        string windowId,
        string senderName,
        int[] bounds,
        int[] anchor,
        bool additive,
        string? keepId,
        Func<bool>? stillWanted = null)
    {
        // Ctrl keeps the selection it added to; a plain click starts a new one - and
        // invalidates any earlier generation still awaiting its hub answer.
        long generation = additive
            ? CurrentSelection
            : BeginSelection();

        // Closing happens before the await, so a closing click never waits on the hub.
        if (IsVisible(windowId))
        {
            Close(windowId);
            return false;
        }

        SourceGrant grant = await AuthorizeSourceAsync(windowId, senderName);

        // A decision that no longer describes the current selection must not open anything.
        // Nothing has closed anything yet.
        if (!IsCurrentSelection(generation) || stillWanted is not null && !stillWanted())
        {
            _log.Debug(
                "Overlay source {Id} no longer wanted after authorization: not opened",
                windowId);

            return false;
        }

        // A denial surfaces as an InvalidOperationException, not as false. At that point no other
        // window has been closed.
        grant.EnsureAllowed();

        if (!additive)
        {
            // The other windows are closed only once the grant is confirmed and still current.
            foreach (string openId in VisibleIds())
            {
                if (string.Equals(openId, windowId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (keepId is not null &&
                    string.Equals(openId, keepId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Close(openId);
            }
        }

        // Nothing can close this window between the grant check and this call. The grant's
        // raise-only check only fails after an await.
        OpenSourceOrRaise(grant, bounds, anchor);
        return true;
    }

    /// <summary>Flips a window in or out of full COVER. True if the window is open.</summary>
    public bool SetFullscreen(string windowId, bool on)
    {
        if (!_open.TryGetValue(windowId, out IOverlayWindowHandle? handle))
        {
            return false;
        }

        try
        {
            handle.SetFullscreen(on);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn("Overlay window fullscreen failed ({Id}): {Err}", windowId, ex.Message);
            return false;
        }
    }

    /// <summary>Closes one window, if open. No-op for an unknown window id.</summary>
    public void Close(string windowId)
    {
        // The sender record is dropped even when no window is tracked, which clears records left
        // behind for closed handles.
        _sourceNames.Remove(windowId);
        if (!_open.Remove(windowId, out IOverlayWindowHandle? handle))
        {
            return;
        }

        try
        {
            handle.Close();
        }
        catch (Exception ex)
        {
            _log.Warn("Overlay window close failed ({Id}): {Err}", windowId, ex.Message);
        }

        _log.Info("Overlay window closed: {Id}", windowId);
        RaiseVisibleChanged();
    }

    /// <summary>
    /// Points every open window's content at a new hub target without reopening any window.
    /// </summary>
    public void RetargetAll(string host, int port)
    {
        // Retarget may dispose a source window but never removes it from _open, so this
        // enumeration stays valid. OpenOrRaiseCore drops the entry later.
        foreach (KeyValuePair<string, IOverlayWindowHandle> kv in _open)
        {
            try
            {
                kv.Value.Retarget(host, port);
            }
            catch (Exception ex)
            {
                _log.Warn("Overlay retarget failed ({Id}): {Err}", kv.Key, ex.Message);
            }
        }

        _log.Info("Overlay windows retargeted to {Host}:{Port} ({Count} window(s))", host, port,
            _open.Count);
    }

    /// <summary>Closes every open window.</summary>
    public void CloseAll()
    {
        // Dismissing every window ends their batch: a launcher still awaiting a hub answer
        // must not open into the emptied screen.
        BeginSelection();

        // The keys are snapshotted because Close removes entries from _open.
        foreach (string id in _open.Keys.ToArray())
        {
            Close(id);
        }
    }

    /// <summary>Called by an <see cref="IOverlayWindowHandle"/> when its window is dragged; persists the bounds.</summary>
    public void NotifyMoved(string windowId, int[] bounds)
    {
        try
        {
            // A failure to persist is logged and never reaches the window's move handler.
            _persistBounds(windowId, bounds);
        }
        catch (Exception ex)
        {
            _log.Warn("Overlay bounds persist failed ({Id}): {Err}", windowId, ex.Message);
        }
    }
}
