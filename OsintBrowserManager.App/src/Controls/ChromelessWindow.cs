using Avalonia.Controls;
using Avalonia.Input;

namespace OsintBrowserManager.App.Controls;

/// <summary>
/// Base of every window here: the system title bar is dropped and each window draws its own, so
/// dragging has to be wired to that bar by hand.
/// </summary>
public class ChromelessWindow : Window
{
    public ChromelessWindow()
    {
        SystemDecorations = SystemDecorations.BorderOnly;
    }

    /// <summary>
    /// Pressing the left button on the bar moves the window. The caption buttons handle their own
    /// press, so a click on them never starts a drag. A null bar (not found) is ignored.
    /// </summary>
    protected void AttachTitleBarDrag(Control? titleBar)
    {
        if (titleBar is null) return;
        titleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
    }
}
