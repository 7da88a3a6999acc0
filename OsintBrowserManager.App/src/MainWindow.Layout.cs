/*
 * Builds the main window's whole control tree in code. InitializeComponent sets the window's size,
 * icon and background, then assembles a three-row grid: a custom caption bar, a hidden network
 * banner, and a tab control with Dashboard, Recon and Settings tabs. One NameScope is created up
 * front and handed to every Build method. Each one stores the controls that other code needs in
 * the private fields and registers them by name. The scope is attached to the window and completed
 * only after all builders have returned. Small factory helpers give repeated controls a common
 * look, using brushes and themes looked up from resources at build time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using OsintBrowserManager.App.Controls;

namespace OsintBrowserManager.App;

/// <summary>
/// Window chrome is custom: TitleBarRow is the app's own caption bar with
/// minimize, maximize/restore and close buttons at the right.
/// </summary>
public partial class MainWindow : ChromelessWindow
{
    /// <summary>
    /// Each field is declared null! and gets its value from one Build method during
    /// InitializeComponent, so reading any of them before that method has run yields null.
    /// </summary>
    private Grid TitleBarRow = null!;
    private Button MaximizeRestoreButton = null!;
    private Border NetworkStateBanner = null!;
    private TextBlock NetworkStateBannerText = null!;
    private Button RefreshButton = null!;
    private Button NewPersonaButton = null!;
    private TextBlock OverallStatusText = null!;
    private DataGrid ProfilesGrid = null!;
    private ListBox ChecksList = null!;
    private TextBox ReconDomainBox = null!;
    private Button RunReconButton = null!;
    private ProgressBar ReconProgressBar = null!;
    private TextBox ReconResultsBox = null!;
    private TextBlock FirefoxStatusText = null!;
    private Button InstallFirefoxButton = null!;
    private TextBlock InstallFirefoxResultText = null!;
    private TextBox SettingsDataRootBox = null!;
    private TextBox SettingsVpnProviderBox = null!;
    private ComboBox SettingsOsintBasePolicyCombo = null!;
    private ComboBox SettingsPersonaPolicyCombo = null!;
    private CheckBox SettingsShortcutsCheck = null!;
    private TextBox SettingsPrefixBox = null!;
    private TextBox SettingsThemeBox = null!;
    private Button SaveSettingsButton = null!;
    private TextBlock SaveSettingsResultText = null!;
    private Button BackupButton = null!;
    private Button RepairButton = null!;
    private TextBlock MaintenanceResultText = null!;
    private Button SetupComputerButton = null!;
    private Button PackageButton = null!;
    private Button ExportProfilesButton = null!;
    private Button ImportProfilesButton = null!;
    private ProgressBar PortabilityProgressBar = null!;
    private TextBlock PortabilityResultText = null!;

    /// <summary>
    /// The Build methods run while the Content initializer is evaluated, so every Named
    /// registration lands in the scope before it is attached and completed. Completing the scope
    /// closes it to further registrations, so any control added by name later needs a scope of its
    /// own.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Title = "OSINT Browser Manager";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://OsintBrowserManager.App/Assets/app.ico")));
        Width = 1180;
        Height = 660;
        MinWidth = 820;
        MinHeight = 420;
        Background = new ImmutableSolidColorBrush(0xFF1E1F22);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("36,Auto,*"),
            Children =
            {
                BuildTitleBar(scope),
                BuildNetworkStateBanner(scope),
                new TabControl
                {
                    [Grid.RowProperty] = 2,
                    Margin = new Thickness(8),
                    Items =
                    {
                        new TabItem { Header = "Dashboard", Content = BuildDashboardTab(scope) },
                        new TabItem { Header = "Recon", Content = BuildReconTab(scope) },
                        new TabItem { Header = "Settings", Content = BuildSettingsTab(scope) },
                    },
                },
            },
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Creates the three caption buttons and lays them out to the right of the title text. Themes
    /// come from resources, so a missing theme key leaves a button on its default theme.
    /// </summary>
    private Grid BuildTitleBar(INameScope scope)
    {
        var minimizeButton = ClickButton("–", Minimize_Click);
        minimizeButton.Theme = ResourceTheme("CaptionButtonTheme");
        ToolTip.SetTip(minimizeButton, "Minimize");

        // Only this caption button is kept in a field and registered by name. The minimize and
        // close buttons can be reached only through the StackPanel they sit in. Its tooltip starts
        // as "Maximize".
        MaximizeRestoreButton = Named(scope, "MaximizeRestoreButton", ClickButton("□", MaximizeRestore_Click));
        MaximizeRestoreButton.Theme = ResourceTheme("CaptionButtonTheme");
        ToolTip.SetTip(MaximizeRestoreButton, "Maximize");

        var closeButton = ClickButton("✕", CloseWindow_Click);
        closeButton.Theme = ResourceTheme("CaptionButtonCloseTheme");
        ToolTip.SetTip(closeButton, "Close");

        // The columns are Auto, star, Auto: the title sits in column 0, the star column stays
        // empty and takes up the spare width, and that pushes the button stack in column 2 to the
        // right edge.
        TitleBarRow = Named(scope, "TitleBarRow", new Grid
        {
            [Grid.RowProperty] = 0,
            Background = ResourceBrush("CaptionBarBrush"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                new TextBlock
                {
                    [Grid.ColumnProperty] = 0,
                    Text = "OSINT Browser Manager",
                    Foreground = ResourceBrush("TextBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                    FontSize = 12,
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Orientation = Orientation.Horizontal,
                    Children = { minimizeButton, MaximizeRestoreButton, closeButton },
                },
            },
        });
        return TitleBarRow;
    }

    /// <summary>
    /// Builds the warning strip for grid row 1, which starts with IsVisible false. Because that row
    /// is Auto-sized, it takes no height until something shows the banner.
    /// </summary>
    private Border BuildNetworkStateBanner(INameScope scope)
    {
        // The message sits in the star column and wraps, so a long message makes the banner taller
        // instead of pushing the Dismiss button out of view.
        NetworkStateBannerText = Named(scope, "NetworkStateBannerText", new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ResourceBrush("TextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });

        var dismissButton = ClickButton("Dismiss", NetworkStateBannerDismiss_Click);
        // The column is set through Grid.SetColumn because ClickButton returns an already built
        // button, so no initializer indexer is available.
        Grid.SetColumn(dismissButton, 2);

        NetworkStateBanner = Named(scope, "NetworkStateBanner", new Border
        {
            [Grid.RowProperty] = 1,
            IsVisible = false,
            Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = ResourceBrush("BorderBrush2"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 0,
                        Text = "⚠",
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0),
                    },
                    NetworkStateBannerText,
                    dismissButton,
                },
            },
        });
        return NetworkStateBanner;
    }

    /// <summary>
    /// Builds the profile table, the buttons above it and the checks list below it. The table's
    /// selection is wired to ProfilesGrid_SelectionChanged, and the panel holding ChecksList is
    /// headed as showing checks for the selected profile.
    /// </summary>
    private DockPanel BuildDashboardTab(INameScope scope)
    {
        RefreshButton = Named(scope, "RefreshButton", ClickButton("Refresh", RefreshButton_Click));
        NewPersonaButton = Named(scope, "NewPersonaButton", ClickButton("New Persona...", NewPersonaButton_Click));
        OverallStatusText = Named(scope, "OverallStatusText", new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Foreground = ResourceBrush("MutedTextBrush"),
        });

        // AutoGenerateColumns is false, so only the seven columns listed appear. The text columns
        // bind by property name to each row item. A path that does not match a property gives an
        // empty cell and no compile error. The fixed widths add up to 1150 pixels
        // (140+80+80+220+180+150+300), so they cannot all fit once the window shrinks toward its
        // 820-pixel minimum.
        ProfilesGrid = Named(scope, "ProfilesGrid", new DataGrid
        {
            [Grid.RowProperty] = 0,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            Background = ResourceBrush("PanelBrush"),
            Foreground = ResourceBrush("TextBrush"),
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
            Columns =
            {
                TextColumn("Profile", "Name", 140),
                TextColumn("Type", "Type", 80),
                TextColumn("Policy", "Policy", 80),
                TextColumn("Launch readiness", "LaunchReadiness", 220),
                TextColumn("VPN", "VpnAssessment", 180),
                TextColumn("Hardened state", "HardenedState", 150),
                new DataGridTemplateColumn
                {
                    Header = "Actions",
                    Width = new DataGridLength(300),
                    CellTemplate = new FuncDataTemplate<object>((_, _) => BuildProfileActionsCell()),
                },
            },
        });
        // SelectionMode is Single, so the handler sees at most one selected row at a time.
        ProfilesGrid.SelectionChanged += ProfilesGrid_SelectionChanged;

        // Both factory arguments are ignored, as in the Actions column, so each item gets a fresh
        // control from BuildCheckItem and meets its data only through its DataContext.
        ChecksList = Named(scope, "ChecksList", new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCheckItem()),
        });

        // The Dashboard tab: a DockPanel whose top strip holds the buttons and status text, with
        // the remaining space filled by a two-row grid.
        return new DockPanel
        {
            Margin = new Thickness(8),
            Children =
            {
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 10),
                    Children = { RefreshButton, NewPersonaButton, OverallStatusText },
                },
                new Grid
                {
                    RowDefinitions = new RowDefinitions("*,220"),
                    Children =
                    {
                        ProfilesGrid,
                        new Border
                        {
                            [Grid.RowProperty] = 1,
                            Background = ResourceBrush("PanelBrush"),
                            BorderBrush = ResourceBrush("BorderBrush2"),
                            BorderThickness = new Thickness(1),
                            Margin = new Thickness(0, 10, 0, 0),
                            Child = new DockPanel
                            {
                                Margin = new Thickness(8),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        [DockPanel.DockProperty] = Dock.Top,
                                        Text = "Checks for selected profile",
                                        FontWeight = FontWeight.Bold,
                                        Margin = new Thickness(0, 0, 0, 6),
                                        Foreground = ResourceBrush("TextBrush"),
                                    },
                                    ChecksList,
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds the Recon tab: a fixed-width domain box with a run button, a progress bar that stays
    /// hidden until shown, and a read-only results box filling the rest of the tab.
    /// </summary>
    private DockPanel BuildReconTab(INameScope scope)
    {
        ReconDomainBox = Named(scope, "ReconDomainBox", new TextBox
        {
            Width = 260,
            MaxWidth = 260,
            Background = ResourceBrush("PanelBrush"),
            Foreground = ResourceBrush("TextBrush"),
            BorderBrush = ResourceBrush("BorderBrush2"),
            Padding = new Thickness(4),
        });
        ToolTip.SetTip(ReconDomainBox, "e.g. example.com");

        RunReconButton = Named(scope, "RunReconButton", ClickButton("Run Recon", RunReconButton_Click));
        ReconProgressBar = Named(scope, "ReconProgressBar", ThinProgressBar());

        // No wrapping plus a monospace font keeps each output line on one row with its characters
        // in fixed columns; long lines scroll sideways instead of breaking.
        ReconResultsBox = Named(scope, "ReconResultsBox", new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            MaxWidth = 10000,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10),
            Foreground = ResourceBrush("TextBrush"),
            AcceptsReturn = true,
        });

        // A DockPanel's last child fills the leftover space by default, so the bordered results
        // box takes everything below the docked header stack.
        return new DockPanel
        {
            Margin = new Thickness(8),
            Children =
            {
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Margin = new Thickness(0, 0, 0, 10),
                    Children =
                    {
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = ResourceBrush("MutedTextBrush"),
                            Margin = new Thickness(0, 0, 0, 8),
                            Text = "Passive only: DNS records, RDAP registration data, certificate-transparency subdomains, and IP/ASN ownership. This never touches the target's own web server -- no port scan, no page fetch.",
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Children = { ReconDomainBox, RunReconButton },
                        },
                        ReconProgressBar,
                    },
                },
                new Border
                {
                    Background = ResourceBrush("PanelBrush"),
                    BorderBrush = ResourceBrush("BorderBrush2"),
                    BorderThickness = new Thickness(1),
                    Child = ReconResultsBox,
                },
            },
        };
    }

    /// <summary>
    /// Builds the Settings tab as four bordered sections inside a vertical ScrollViewer, so the tab
    /// scrolls when the window is shorter than the sections.
    /// </summary>
    private ScrollViewer BuildSettingsTab(INameScope scope)
    {
        // Each input and result text is kept in a field, so the click handlers wired here can read
        // and write the values. The result texts start empty.
        FirefoxStatusText = Named(scope, "FirefoxStatusText", new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            Foreground = ResourceBrush("TextBrush"),
        });
        InstallFirefoxButton = Named(scope, "InstallFirefoxButton", ClickButton("Install Firefox...", InstallFirefoxButton_Click));
        InstallFirefoxButton.HorizontalAlignment = HorizontalAlignment.Left;
        InstallFirefoxResultText = Named(scope, "InstallFirefoxResultText", ResultText());

        SettingsDataRootBox = Named(scope, "SettingsDataRootBox", SettingsTextBox());
        SettingsVpnProviderBox = Named(scope, "SettingsVpnProviderBox", SettingsTextBox());
        SettingsOsintBasePolicyCombo = Named(scope, "SettingsOsintBasePolicyCombo", PolicyCombo());
        SettingsPersonaPolicyCombo = Named(scope, "SettingsPersonaPolicyCombo", PolicyCombo());
        // Unlike the other inputs, the checkbox carries its own label as Content and so has no
        // FieldLabel above it.
        SettingsShortcutsCheck = Named(scope, "SettingsShortcutsCheck", new CheckBox
        {
            Content = "Create desktop shortcuts for managed profiles",
            Margin = new Thickness(0, 4, 0, 10),
            Foreground = ResourceBrush("TextBrush"),
        });
        SettingsPrefixBox = Named(scope, "SettingsPrefixBox", SettingsTextBox());
        SettingsThemeBox = Named(scope, "SettingsThemeBox", SettingsTextBox());
        SaveSettingsButton = Named(scope, "SaveSettingsButton", ClickButton("Save Settings", SaveSettingsButton_Click));
        SaveSettingsButton.HorizontalAlignment = HorizontalAlignment.Left;
        SaveSettingsResultText = Named(scope, "SaveSettingsResultText", ResultText());

        BackupButton = Named(scope, "BackupButton", ClickButton("Backup Now", BackupButton_Click));
        RepairButton = Named(scope, "RepairButton", ClickButton("Repair...", RepairButton_Click));
        MaintenanceResultText = Named(scope, "MaintenanceResultText", ResultText());

        // The four portability buttons share one horizontal row, one progress bar and one result
        // text.
        SetupComputerButton = Named(scope, "SetupComputerButton", ClickButton("Set up this computer (one click)", SetupComputerButton_Click));
        ToolTip.SetTip(SetupComputerButton, "Finds or installs Firefox, imports every bundled profile, and checks each one is ready. Safe to run again.");
        PackageButton = Named(scope, "PackageButton", ClickButton("Create portable package...", PackageButton_Click));
        ExportProfilesButton = Named(scope, "ExportProfilesButton", ClickButton("Export profile manifest...", ExportProfilesButton_Click));
        ImportProfilesButton = Named(scope, "ImportProfilesButton", ClickButton("Import profiles...", ImportProfilesButton_Click));
        PortabilityProgressBar = Named(scope, "PortabilityProgressBar", ThinProgressBar());
        PortabilityResultText = Named(scope, "PortabilityResultText", ResultText());

        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Children =
                {
                    SettingsSection(new StackPanel
                    {
                        Children =
                        {
                            SectionHeader("Get started"),
                            FirefoxStatusText,
                            InstallFirefoxButton,
                            InstallFirefoxResultText,
                        },
                    }),
                    SettingsSection(new StackPanel
                    {
                        Children =
                        {
                            SectionHeader("Configuration"),
                            FieldLabel("Data root"),
                            SettingsDataRootBox,
                            new TextBlock
                            {
                                Text = "Changing this repoints the tool at a different profile environment entirely -- it does not move any files.",
                                Foreground = ResourceBrush("MutedTextBrush"),
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 0, 0, 10),
                                FontSize = 11,
                            },
                            FieldLabel("VPN provider"),
                            SettingsVpnProviderBox,
                            FieldLabel("OSINT-BASE launch policy"),
                            SettingsOsintBasePolicyCombo,
                            FieldLabel("Persona launch policy"),
                            SettingsPersonaPolicyCombo,
                            SettingsShortcutsCheck,
                            FieldLabel("Managed profile prefix"),
                            SettingsPrefixBox,
                            FieldLabel("Theme"),
                            SettingsThemeBox,
                            SaveSettingsButton,
                            SaveSettingsResultText,
                        },
                    }),
                    SettingsSection(new StackPanel
                    {
                        Children =
                        {
                            SectionHeader("Maintenance"),
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children = { BackupButton, RepairButton },
                            },
                            MaintenanceResultText,
                        },
                    }),
                    SettingsSection(new StackPanel
                    {
                        Children =
                        {
                            SectionHeader("Portability"),
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children = { SetupComputerButton, PackageButton, ExportProfilesButton, ImportProfilesButton },
                            },
                            PortabilityProgressBar,
                            PortabilityResultText,
                        },
                    }),
                },
            },
        };
    }

    /// <summary>
    /// FindResource searches from this window up to the application's resources. The result is read
    /// once, when the control is built, so a resource changed later does not reach controls that
    /// already exist. A missing key, or a resource that is not a brush, gives null and leaves the
    /// property unset.
    /// </summary>
    private IBrush? ResourceBrush(string key) => this.FindResource(key) as IBrush;

    /// <summary>
    /// Works like ResourceBrush but for control themes. A null result leaves the button on its
    /// default theme.
    /// </summary>
    private ControlTheme? ResourceTheme(string key) => this.FindResource(key) as ControlTheme;

    /// <summary>
    /// Sets Name and registers the control in the shared scope, then returns it still typed as T,
    /// so the caller can assign it to a typed field in one expression. Registering a name that
    /// already belongs to a different control in the same scope throws, so each name passed here
    /// must be unique across all the tabs.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T control) where T : StyledElement
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// The handler is attached before the button is placed, so every button built here responds to
    /// clicks as soon as it is shown.
    /// </summary>
    private static Button ClickButton(string content, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button { Content = content };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// The binding path is resolved against each row's item at runtime. The width is a fixed pixel
    /// size, not star-sized, so columns keep their width when the window resizes.
    /// </summary>
    private static DataGridTextColumn TextColumn(string header, string path, double width) =>
        new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = new DataGridLength(width) };

    /// <summary>
    /// Each call returns a new bar, so the Recon and Portability bars can be shown and hidden
    /// independently. They start hidden and indeterminate, so they show activity but not a
    /// percentage.
    /// </summary>
    private static ProgressBar ThinProgressBar() => new ProgressBar
    {
        IsIndeterminate = true,
        Height = 4,
        Margin = new Thickness(0, 8, 0, 0),
        IsVisible = false,
        MaxWidth = 420,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// Wraps one section's content in a thin border. The bottom margin of 12 spaces consecutive
    /// sections apart.
    /// </summary>
    private Border SettingsSection(Control child) => new Border
    {
        BorderBrush = ResourceBrush("BorderBrush2"),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(10),
        Margin = new Thickness(0, 0, 0, 12),
        Child = child,
    };

    /// <summary>
    /// Bold heading placed first in each settings section.
    /// </summary>
    private TextBlock SectionHeader(string text) => new TextBlock
    {
        Text = text,
        FontWeight = FontWeight.Bold,
        Margin = new Thickness(0, 0, 0, 8),
        Foreground = ResourceBrush("TextBrush"),
    };

    /// <summary>
    /// Plain label placed directly above its input. Spacing comes from the input's own top margin
    /// of 2.
    /// </summary>
    private TextBlock FieldLabel(string text) => new TextBlock
    {
        Text = text,
        Foreground = ResourceBrush("TextBrush"),
    };

    /// <summary>
    /// Starts empty and wraps, so a long status message grows downward within its section.
    /// </summary>
    private TextBlock ResultText() => new TextBlock
    {
        Margin = new Thickness(0, 8, 0, 0),
        TextWrapping = TextWrapping.Wrap,
        Foreground = ResourceBrush("MutedTextBrush"),
    };

    /// <summary>
    /// MaxWidth 420 with left alignment keeps the text boxes from stretching across the whole
    /// window width.
    /// </summary>
    private TextBox SettingsTextBox() => new TextBox
    {
        MaxWidth = 420,
        HorizontalAlignment = HorizontalAlignment.Left,
        Background = ResourceBrush("PanelBrush"),
        Foreground = ResourceBrush("TextBrush"),
        BorderBrush = ResourceBrush("BorderBrush2"),
        Padding = new Thickness(4),
        Margin = new Thickness(0, 2, 0, 10),
    };

    /// <summary>
    /// IsEditable lets the user type a value other than the three listed, so code reading this
    /// combo sees free text, not only "strict", "warn" or "disabled". A control can have only one
    /// parent, so each call builds its own ComboBoxItem instances instead of sharing them between
    /// the two policy combos.
    /// </summary>
    private ComboBox PolicyCombo() => new ComboBox
    {
        IsEditable = true,
        MaxWidth = 200,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 2, 0, 10),
        Background = ResourceBrush("PanelBrush"),
        Foreground = ResourceBrush("TextBrush"),
        BorderBrush = ResourceBrush("BorderBrush2"),
        Items =
        {
            new ComboBoxItem { Content = "strict" },
            new ComboBoxItem { Content = "warn" },
            new ComboBoxItem { Content = "disabled" },
        },
    };
}
