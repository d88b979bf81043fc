/*
 * Declares six enums for toast settings: corner or centre placement, four priority levels, message
 * type including Custom, click and lifetime actions, and animation style.
 */
using System.Drawing.Drawing2D;
using Timer = System.Windows.Forms.Timer;

namespace Toasted;


public enum ToastPosition
{
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft,
    BottomCenter,
    TopCenter,
}

public enum ToastPriority
{
    Low,
    Normal,
    High,
    Critical,
}

public enum ToastType
{
    Info,
    Success,
    Warning,
    Error,
    Custom,
}

internal enum ToastClickAction
{
    Close,
    Pin,
}

public enum ToastAnimation
{
    None,
    Fade,
    Slide,
    Pop,
}

internal enum ToastLifetimeAction
{
    Close,
    Recheck,
}
