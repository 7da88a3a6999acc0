namespace OsintBrowserManager.App;

public partial class MainWindow : Controls.ChromelessWindow
{
}
