using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace OsintBrowserManager.App;

public partial class MainWindow : Controls.ChromelessWindow
{
    /// <summary>
    /// The Actions cell of src/MainWindow.axaml, built in code. Each button carries its row in Tag,
    /// which the click handlers read; Launch and Edit follow the row's CanLaunch and IsPersona.
    /// </summary>
    private StackPanel BuildProfileActionsCell()
    {
        var verify = ClickButton("Verify hardened state", VerifyButton_Click);
        var launch = ClickButton("Launch", LaunchButton_Click);
        launch.Bind(IsEnabledProperty, new Binding("CanLaunch"));
        var edit = ClickButton("Edit", EditPersonaButton_Click);
        edit.Bind(IsEnabledProperty, new Binding("IsPersona"));
        ToolTip.SetTip(edit, "OSINT-BASE has no editable registry entry");
        foreach (var button in new[] { verify, launch, edit })
            button.Bind(Button.TagProperty, new Binding());
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { verify, launch, edit } };
    }

    /// <summary>The checks list item of src/MainWindow.axaml: a coloured status glyph, then the line.</summary>
    private StackPanel BuildCheckItem()
    {
        var glyph = new TextBlock { Width = 20, FontWeight = FontWeight.Bold };
        glyph.Bind(TextBlock.TextProperty, new Binding("StatusGlyph"));
        glyph.Bind(TextBlock.ForegroundProperty, new Binding("StatusColorHex")
        {
            Converter = this.FindResource("HexColorToBrushConverter") as IValueConverter,
        });
        var line = new TextBlock { Foreground = ResourceBrush("TextBrush") };
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { glyph, line } };
    }
}
