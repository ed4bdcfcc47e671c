/*
 * Hosts the settings-center UI: a navigation view whose selection swaps pages in a frame, plus a
 * BringToFront method that App calls when a later launch asks for the window.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using MouseSuite.App.Services;
using MouseSuite.App.ViewModels;
using MouseSuite.App.Views;

namespace MouseSuite.App
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        public MainWindow()
        {
            // Resolved before InitializeComponent so the view model is already set when the markup
            // loads.
            ViewModel = App.Services.GetRequiredService<MainViewModel>();
            InitializeComponent();
            Title = LocalizationService.Get("Window.SettingsCenterTitle");
            // Selecting this item raises the selection-changed handler, so the frame opens on the
            // profiles page.
            Navigation.SelectedItem = ProfilesItem;
        }

        public MainViewModel ViewModel { get; }

        /// <summary>Shows the window in front of the others: activated, restored if minimized.</summary>
        public void BringToFront()
        {
            // A minimized window is restored first so activation shows it at its normal size.
            if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            {
                presenter.Restore();
            }

            Activate();
            SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        }

        private void OnNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            // Only the Tag "Preferences" picks PreferencesPage; any other tag, a null tag or a
            // selected item that is not a NavigationViewItem falls back to ProfilesPage.
            var page = (args.SelectedItem as NavigationViewItem)?.Tag as string == "Preferences"
                ? typeof(PreferencesPage)
                : typeof(ProfilesPage);
            ContentFrame.Navigate(page);
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);
    }
}
