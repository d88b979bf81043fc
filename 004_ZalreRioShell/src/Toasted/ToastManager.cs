using Timer = System.Windows.Forms.Timer;

namespace Toasted;

/// <summary>A button on a toast; pressing it runs <see cref="OnClick"/> and closes the toast.</summary>
public sealed class ToastButton
{
    public ToastButton(string text, Action onClick)
    {
        Text = text;
        OnClick = onClick;
    }

    public string Text { get; }
    public Action OnClick { get; }
}

/// <summary>What a toast says and how long it stays.</summary>
public sealed class ToastMessage
{
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public ToastType Type { get; set; } = ToastType.Info;
    public ToastPriority Priority { get; set; } = ToastPriority.Normal;
    /// <summary>Milliseconds before it closes by itself.</summary>
    public int Duration { get; set; } = 6000;
    public List<ToastButton>? Buttons { get; set; }
    /// <summary>Runs when the toast closes without a button press (timer or its close box).</summary>
    public Action? OnDismiss { get; set; }
}

/// <summary>
/// Shows toasts stacked at the bottom right of the primary screen. Create <see cref="Instance"/>
/// on the UI thread first; after that any thread may show a toast. At most four show at once:
/// a fifth takes the place of the oldest one of lower priority, or is not shown.
/// </summary>
public sealed class ToastManager
{
    private const int MaxVisible = 4;
    private const int Gap = 8;
    private readonly Control _ui = new();
    private readonly List<ToastForm> _shown = new();

    private ToastManager() => _ui.CreateControl();

    public static ToastManager Instance { get; } = new();

    public void ShowWarning(string text, string title)
        => TryShowImmediate(new ToastMessage { Title = title, Message = text, Type = ToastType.Warning });

    /// <summary>Shows the toast now; false when there is no UI thread or no room for it.</summary>
    public bool TryShowImmediate(ToastMessage message)
    {
        if (!_ui.IsHandleCreated) return false;
        return _ui.InvokeRequired ? (bool)_ui.Invoke(new Func<bool>(() => Show(message))) : Show(message);
    }

    private bool Show(ToastMessage message)
    {
        if (_shown.Count >= MaxVisible)
        {
            var victim = _shown.FirstOrDefault(t => t.Message.Priority < message.Priority);
            if (victim is null) return false;
            victim.Close();
        }
        var toast = new ToastForm(message);
        toast.FormClosed += (_, _) => { _shown.Remove(toast); Restack(); };
        _shown.Add(toast);
        Restack();
        toast.Show();
        return true;
    }

    private void Restack()
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        var bottom = area.Bottom - Gap;
        for (var i = _shown.Count - 1; i >= 0; i--)
        {
            var t = _shown[i];
            t.Location = new Point(area.Right - Gap - t.Width, bottom - t.Height);
            bottom -= t.Height + Gap;
        }
    }

    private sealed class ToastForm : Form
    {
        private const int W = 340;
        private readonly Timer _timer = new();
        private bool _pressed;

        public ToastForm(ToastMessage message)
        {
            Message = message;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(32, 32, 38);
            var font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9f);
            var textHeight = TextRenderer.MeasureText(message.Message, font, new Size(W - 30, 0), TextFormatFlags.WordBreak).Height;
            var buttons = message.Buttons ?? new List<ToastButton>();
            Size = new Size(W, 40 + textHeight + (buttons.Count > 0 ? 40 : 0) + 10);
            Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 5, Height), BackColor = Accent(message.Type) });
            Controls.Add(new Label { Text = message.Title, Bounds = new Rectangle(14, 10, W - 44, 22), ForeColor = Color.White, Font = new Font(font, FontStyle.Bold) });
            var close = new Label { Text = "\u00D7", Bounds = new Rectangle(W - 26, 6, 20, 20), ForeColor = Color.Gainsboro, Cursor = Cursors.Hand };
            close.Click += (_, _) => Close();
            Controls.Add(close);
            Controls.Add(new Label { Text = message.Message, Bounds = new Rectangle(14, 36, W - 30, textHeight), ForeColor = Color.Gainsboro, Font = font });
            var x = W - 10;
            for (var i = buttons.Count - 1; i >= 0; i--)
            {
                var spec = buttons[i];
                var b = new Button { Text = spec.Text, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Size = new Size(90, 28) };
                b.Location = new Point(x -= b.Width, Height - 40);
                x -= 8;
                b.Click += (_, _) => { _pressed = true; Close(); spec.OnClick(); };
                Controls.Add(b);
            }
            _timer.Interval = Math.Max(1000, message.Duration);
            _timer.Tick += (_, _) => Close();
            _timer.Start();
        }

        public ToastMessage Message { get; }

        protected override bool ShowWithoutActivation => true;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Dispose();
            base.OnFormClosed(e);
            if (!_pressed) Message.OnDismiss?.Invoke();
        }

        private static Color Accent(ToastType type) => type switch
        {
            ToastType.Success => Color.FromArgb(60, 180, 90),
            ToastType.Warning => Color.FromArgb(230, 160, 40),
            ToastType.Error => Color.FromArgb(220, 60, 60),
            _ => Color.FromArgb(70, 130, 220),
        };
    }
}
