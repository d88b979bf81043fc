/*
 * Defines a panel with fixed size, settable location, visibility flag and Show.
 */
namespace ZalreRio.Shell.Input;

public interface IPlaceablePanel
{
    System.Drawing.Size Size { get; }

    System.Drawing.Point Location { get; set; }

    bool Visible { get; }

    void Show();
}
