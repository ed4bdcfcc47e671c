/*
 * Sets up the Agent's WinUI application object. The constructor hooks unhandled-exception logging
 * before InitializeComponent, so a failure while loading XAML is still traced. The three
 * IXamlMetadataProvider methods forward to a generated provider that is found by type name and
 * created on first use.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace MouseSuite.Agent;

/// <summary>Application object for MouseSuite.Agent activation.</summary>
public sealed partial class AgentApplication : Application, IXamlMetadataProvider
{
    private IXamlMetadataProvider? _appProvider;

    /// <summary>Initializes the application object.</summary>
    public AgentApplication()
    {
        StartupTrace.Write("MouseSuite.Agent.AgentApplication ctor enter.");
        UnhandledException += OnUnhandledException;
        StartupTrace.Write("MouseSuite.Agent.AgentApplication InitializeComponent begin.");
        InitializeComponent();
        StartupTrace.Write("MouseSuite.Agent.AgentApplication InitializeComponent end.");
        StartupTrace.Write("MouseSuite.Agent.AgentApplication ctor exit.");
    }

    /// <summary>
    /// Creates the provider on the first metadata request; later calls reuse the cached instance.
    /// </summary>
    private IXamlMetadataProvider AppProvider => _appProvider ??= CreateXamlMetadataProvider();

    /// <inheritdoc />
    public IXamlType GetXamlType(Type type)
    {
        return AppProvider.GetXamlType(type);
    }

    /// <inheritdoc />
    public IXamlType GetXamlType(string fullName)
    {
        return AppProvider.GetXamlType(fullName);
    }

    /// <inheritdoc />
    public XmlnsDefinition[] GetXmlnsDefinitions()
    {
        return AppProvider.GetXmlnsDefinitions();
    }

    static IXamlMetadataProvider CreateXamlMetadataProvider()
    {
        // Resolves the generated class by its assembly-qualified name. If the type is absent or
        // does not implement IXamlMetadataProvider, this throws instead of returning null, so
        // every metadata call fails loudly.
        var type = Type.GetType("MouseSuite.Agent.MouseSuite_Agent_XamlTypeInfo.XamlMetaDataProvider, MouseSuite.Agent");
        if (type is not null && Activator.CreateInstance(type) is IXamlMetadataProvider provider)
        {
            return provider;
        }

        throw new InvalidOperationException("The generated XAML metadata provider for MouseSuite.Agent could not be created.");
    }

    /// <summary>
    /// Only writes trace lines and leaves Handled unchanged, so the platform's default handling
    /// still applies.
    /// </summary>
    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        StartupTrace.Write($"Application.UnhandledException Handled={e.Handled}: {e.Exception.GetType().FullName}: {e.Exception.Message}");
        StartupTrace.Write($"Application.UnhandledException HResult=0x{e.Exception.HResult:X8}");
        StartupTrace.Write($"Application.UnhandledException Detail: {e.Exception}");
        if (e.Exception.InnerException is not null)
        {
            StartupTrace.Write($"Application.UnhandledException Inner: {e.Exception.InnerException}");
        }
    }
}
