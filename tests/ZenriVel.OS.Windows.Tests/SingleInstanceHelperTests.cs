/*
 * Tests SingleInstanceHelper: its show-window message is a registered message id, and Activate
 * gives focus to the deepest visible window in the chain of windows owned by the main form.
 */
using System.Windows.Forms;
using Windows.Win32;

namespace ZenriVel.OS.Windows.Tests;

public class SingleInstanceHelperTests
{
    [Fact]
    public void ShowMainWindowMessageIsARegisteredMessage()
    {
        // Registered ids lie between 0xC000 and 0xFFFF, and registering the same name again must
        // return the same id.
        Assert.InRange(SingleInstanceHelper.WM_SHOWMAINAPPWINDOW, 0xC000u, 0xFFFFu);
        Assert.Equal(SingleInstanceHelper.WM_SHOWMAINAPPWINDOW, PInvoke.RegisterWindowMessage("WM_SHOWMAINAPPWINDOW"));
    }

    [Fact]
    public void ActivateFocusesTheDeepestVisibleOwnedWindow()
    {
        using var main = new Form { Text = "main" };
        using var dialog = new Form { Text = "dialog", Owner = main };
        using var nested = new Form { Text = "nested", Owner = dialog };
        main.Show();
        dialog.Show();
        nested.Show();

        Assert.Equal("nested", FocusAfterActivate(main));

        // Hiding the innermost window moves the focus one level up.
        nested.Hide();
        Assert.Equal("dialog", FocusAfterActivate(main));

        dialog.Hide();
        Assert.Equal("main", FocusAfterActivate(main));
    }

    private static string? FocusAfterActivate(Form main)
    {
        main.Focus();
        // DoEvents lets pending focus and activation messages run before the focus is read.
        Application.DoEvents();
        SingleInstanceHelper.Activate(main.Handle);
        Application.DoEvents();
        return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.ContainsFocus)?.Text;
    }
}
