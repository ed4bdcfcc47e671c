using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace MouseSuite.App
{
    /// <summary>
    /// The Settings Center's start. XAML's generated Main is switched off
    /// (DISABLE_XAML_GENERATED_MAIN), because the framework-dependent Windows App SDK must be
    /// bootstrapped before any WinUI type is touched.
    /// </summary>
    public partial class App
    {
        [STAThread]
        private static void Main(string[] args)
        {
            EnsureBootstrapInitialized();
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Application.Start(_ =>
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                new App();
            });
        }
    }
}
