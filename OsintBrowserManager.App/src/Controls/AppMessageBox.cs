/*
 * Declares three enums for a message box: its icon kind, its button set, and the result value.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace OsintBrowserManager.App.Controls;

public enum AppMessageBoxIcon
{
    Error,
    Warning,
    Information
}

public enum AppMessageBoxButtons
{
    Ok,
    YesNo
}

public enum AppMessageBoxResult
{
    Ok,
    Yes,
    No
}
