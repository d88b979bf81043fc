/*
 * Drives ToastManager's shared instance with grant-prompt toasts built from GrantPromptCopy's
 * buttons, and records every outcome in one list. Pressing Trust answers a toast without firing
 * its OnDismiss, while closing an unanswered toast fires it. With earlier toasts gone, four normal
 * toasts fit and a fifth is refused. A High priority toast still shows, and toast 1 is dismissed
 * to make room.
 */
using System.Windows.Forms;
using Toasted;
using ZalreRio.Shell;
using Xunit;

namespace ZalreRio.Tests;

// Toasts as /meta/notify's grant prompt uses them: a press answers, only an unanswered toast dismisses, and room is bounded.
public class ShellToastTests
{
    [Fact]
    public void ButtonAnswersOnlyUnansweredToastDismissesAndRoomIsBounded()
    {
        var said = new List<string>();
        ToastMessage Prompt(string name, ToastPriority priority = ToastPriority.Normal) => new()
        {
            Title = name, Message = "wants access", Priority = priority,
            Buttons = GrantPromptCopy.Buttons(() => said.Add(name + ":not-now"), () => said.Add(name + ":trust")),
            OnDismiss = () => said.Add(name + ":dismissed"),
        };
        // Finds an open toast by its title label; Single fails if two toasts share a title.
        Form Find(string title) => Application.OpenForms.Cast<Form>().Single(f => f.Controls.OfType<Label>().Any(l => l.Text == title));
        try
        {
            Assert.True(ToastManager.Instance.TryShowImmediate(Prompt("a")));
            Assert.True(ToastManager.Instance.TryShowImmediate(Prompt("b")));
            Find("a").Controls.OfType<Button>().Single(b => b.Text == "Trust").PerformClick();
            Find("b").Close();
            // Only these two entries: pressing Trust on a didn't also fire a's dismiss handler.
            Assert.Equal(new[] { "a:trust", "b:dismissed" }, said);

            foreach (var n in new[] { "1", "2", "3", "4" }) Assert.True(ToastManager.Instance.TryShowImmediate(Prompt(n)));
            Assert.False(ToastManager.Instance.TryShowImmediate(Prompt("5")));
            Assert.True(ToastManager.Instance.TryShowImmediate(Prompt("urgent", ToastPriority.High)));
            Assert.Contains("1:dismissed", said);
        }
        finally
        {
            // ToList copies OpenForms first, because closing a form removes it from that
            // collection, and emptying the shared manager keeps later tests unaffected.
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        }
    }
}
