/*
 * Shows a non-resizable message window with an icon, a message and either an Ok button or Yes and
 * No buttons, and returns the answer as a task. ShowAsync fills and opens the window without
 * blocking, then completes the task from the window's Closed event using _result. Each button
 * handler stores its answer in _result before closing. A given owner stays disabled until the box
 * closes.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace OsintBrowserManager.App.Controls;

public partial class AppMessageBox : ChromelessWindow
{
    /// <summary>
    /// Starts as the answer the caption ✕ gives (Ok, or No in Yes/No mode), so a close without any
    /// button handler, such as the system close shortcut, reports that answer.
    /// </summary>
    private AppMessageBoxResult _result;

    public AppMessageBox()
    {
        InitializeComponent();
        AttachTitleBarDrag(TitleBarRow);
        CanResize = false;
    }

    /// <summary>
    /// Any icon value without its own case gets the information glyph and color.
    /// </summary>
    private static (string Glyph, string Color) IconVisual(AppMessageBoxIcon icon) => icon switch
    {
        AppMessageBoxIcon.Error => ("✕", "#F85149"),
        AppMessageBoxIcon.Warning => ("⚠", "#D29922"),
        AppMessageBoxIcon.Information => ("ℹ", "#58A6FF"),
        _ => ("ℹ", "#58A6FF")
    };

    public static Task<AppMessageBoxResult> ShowAsync(
        Window? owner,
        string message,
        string title,
        AppMessageBoxButtons buttons = AppMessageBoxButtons.Ok,
        AppMessageBoxIcon icon = AppMessageBoxIcon.Information)
    {
        var box = new AppMessageBox();
        box.Title = title;
        box.TitleText.Text = title;
        box.MessageText.Text = message;
        var (glyph, color) = IconVisual(icon);
        box.IconGlyph.Text = glyph;
        box.IconGlyph.Foreground = Avalonia.Media.SolidColorBrush.Parse(color);
        box.OkButton.IsVisible = buttons == AppMessageBoxButtons.Ok;
        box.YesButton.IsVisible = buttons == AppMessageBoxButtons.YesNo;
        box.NoButton.IsVisible = buttons == AppMessageBoxButtons.YesNo;
        // Example: a Yes/No box closed by the system shortcut completes its task with No.
        box._result = buttons == AppMessageBoxButtons.YesNo ? AppMessageBoxResult.No : AppMessageBoxResult.Ok;

        var tcs = new TaskCompletionSource<AppMessageBoxResult>();
        if (owner is not null)
        {
            box.Owner = owner;
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Disabling the owner makes the box act modal; the Closed handler re-enables and
            // reactivates the owner.
            owner.IsEnabled = false;
            box.Closed += (_, _) =>
            {
                owner.IsEnabled = true;
                owner.Activate();
                // _result is read when the window closes, so it holds the last button's answer or
                // the default set above.
                tcs.TrySetResult(box._result);
            };
        }
        else
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            box.Closed += (_, _) => tcs.TrySetResult(box._result);
        }
        box.Show();
        return tcs.Task;
    }

    private void Ok_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // _result must be set here because the task reads _result, not the value passed to Close.
        _result = AppMessageBoxResult.Ok;
        Close(AppMessageBoxResult.Ok);
    }

    private void Yes_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _result = AppMessageBoxResult.Yes;
        Close(AppMessageBoxResult.Yes);
    }

    private void No_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _result = AppMessageBoxResult.No;
        Close(AppMessageBoxResult.No);
    }

    private void CaptionClose_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // OkButton is visible only in Ok mode, so its visibility tells this handler which mode
        // ShowAsync chose.
        if (OkButton.IsVisible)
            Ok_Click(sender, e);
        else
            No_Click(sender, e);
    }
}
