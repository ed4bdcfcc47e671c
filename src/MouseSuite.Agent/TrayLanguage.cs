namespace MouseSuite.Agent;

/// <summary>
/// The languages the tray's labels and messages come in.
/// </summary>
internal enum TrayLanguage
{
    English,
    TraditionalChinese,
    SimplifiedChinese,
}
