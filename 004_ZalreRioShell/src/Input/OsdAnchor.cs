namespace ZalreRio.Shell.Input;

/// <summary>Where an OSD panel sits beside the taskbar: centred along it, on the side facing the screen.</summary>
public static class OsdAnchor
{
    /// <summary>
    /// A horizontal taskbar gets the panel centred above it (below it when the taskbar is at the
    /// top), <paramref name="gap"/> + <paramref name="lift"/> away; a vertical one gets it beside,
    /// that far up from the taskbar's bottom.
    /// </summary>
    public static Point PanelPosition(Rectangle taskbar, Size panel, int gap, int lift)
    {
        var screen = Screen.FromRectangle(taskbar).Bounds;
        if (taskbar.Width >= taskbar.Height)
        {
            var x = taskbar.Left + (taskbar.Width - panel.Width) / 2;
            return taskbar.Top <= screen.Top && taskbar.Bottom < screen.Bottom
                ? new Point(x, taskbar.Bottom + gap + lift)
                : new Point(x, taskbar.Top - gap - lift - panel.Height);
        }
        var y = taskbar.Bottom - gap - lift - panel.Height;
        return taskbar.Left <= screen.Left && taskbar.Right < screen.Right
            ? new Point(taskbar.Right + gap, y)
            : new Point(taskbar.Left - gap - panel.Width, y);
    }
}
