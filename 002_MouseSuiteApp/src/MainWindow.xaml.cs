using MouseSuite.App.Services;

namespace MouseSuite.App
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Title is set from localization in code, not fixed in XAML.
            Title = LocalizationService.Get("Window.SettingsCenterTitle");
        }
    }
}
