/*
 * Maps a culture to one of three fixed sets of tray text: English, Traditional Chinese or
 * Simplified Chinese. ResolveLanguage reads the culture name, using the current UI culture when
 * none is passed. ForCulture turns that language into one of three shared static instances, so
 * every call for the same language returns the same object. All three tables use the same
 * placeholder numbers in their format strings, so one formatting call works whatever language is
 * chosen.
 */
using System.Globalization;

namespace MouseSuite.Agent;

/// <summary>
/// Resolves tray UI copy from the current process UI culture.
/// </summary>
internal static class TrayLocalization
{
    /// <summary>
    /// English strings, used for every culture whose name does not start with "zh" and for any
    /// language value that ForCulture does not match.
    /// </summary>
    private static readonly TrayStrings English = new()
    {
        SettingsCenterMenu = "Settings Center...",
        ShowTooltipMenu = "Show Tooltip",
        LaunchAtStartupMenu = "Launch at Startup",
        AboutMenu = "About Smart Ring",
        ExitMenu = "Exit",
        SettingsUnavailableTitle = "Unable to Open Settings Center",
        SettingsUnavailableMessage = "Connect a Smart Ring device before opening Settings Center.",
        SettingsNotFoundTitle = "Smart Ring Settings Center Not Found",
        SettingsNotFoundMessageFormat = "The settings center executable could not be found.{0}{1}",
        SettingsLaunchFailedTitle = "Settings Center Launch Failed",
        SettingsLaunchFailedMessageFormat = "Process.Start returned no process instance.{0}Path: {1}",
        SettingsClosedImmediatelyTitle = "Settings Center Closed Immediately",
        SettingsClosedImmediatelyMessageFormat = "Path: {0}{1}ExitCode: {2}",
        AboutTitle = "About Smart Ring",
        AboutMessageFormat = "Smart Ring {0}\nMouse productivity application",
        StartupFailedTitle = "Error",
        StartupFailedMessageFormat = "Smart Ring startup failed: {0}",
        TrayOnboardingMessage = "Smart Ring is running in the system tray.\n\nOpen Settings Center from the tray icon.\nIf the icon is hidden, first expand the hidden icons panel.",
    };

    /// <summary>
    /// Chosen for a "zh" culture whose name contains "Hant" or ends with TW, HK or MO.
    /// </summary>
    private static readonly TrayStrings TraditionalChinese = new()
    {
        SettingsCenterMenu = "設定中心...",
        ShowTooltipMenu = "顯示工具提示",
        LaunchAtStartupMenu = "開機自動啟動",
        AboutMenu = "關於 Smart Ring",
        ExitMenu = "結束",
        SettingsUnavailableTitle = "無法開啟設定中心",
        SettingsUnavailableMessage = "請先連接 Smart Ring 裝置，再開啟設定中心。",
        SettingsNotFoundTitle = "找不到 Smart Ring 設定中心",
        SettingsNotFoundMessageFormat = "找不到設定中心執行檔。{0}{1}",
        SettingsLaunchFailedTitle = "設定中心啟動失敗",
        SettingsLaunchFailedMessageFormat = "Process.Start 未回傳程序執行個體。{0}路徑：{1}",
        SettingsClosedImmediatelyTitle = "設定中心已立即關閉",
        SettingsClosedImmediatelyMessageFormat = "Path: {0}{1}ExitCode: {2}",
        AboutTitle = "關於 Smart Ring",
        AboutMessageFormat = "Smart Ring {0}\n滑鼠效率應用程式",
        StartupFailedTitle = "錯誤",
        StartupFailedMessageFormat = "Smart Ring 啟動失敗：{0}",
        TrayOnboardingMessage = "Smart Ring 已在系統匣中執行。\n\n可從系統匣圖示開啟設定中心。\n若圖示被隱藏，請先展開隱藏圖示區域。",
    };

    /// <summary>
    /// Chosen for every other "zh" culture, for example "zh-CN", "zh-SG", "zh-Hans" or plain "zh".
    /// </summary>
    private static readonly TrayStrings SimplifiedChinese = new()
    {
        SettingsCenterMenu = "设置中心...",
        ShowTooltipMenu = "显示工具提示",
        LaunchAtStartupMenu = "开机自动启动",
        AboutMenu = "关于 Smart Ring",
        ExitMenu = "退出",
        SettingsUnavailableTitle = "无法打开设置中心",
        SettingsUnavailableMessage = "请先连接 Smart Ring 设备，再打开设置中心。",
        SettingsNotFoundTitle = "找不到 Smart Ring 设置中心",
        SettingsNotFoundMessageFormat = "找不到设置中心可执行文件。{0}{1}",
        SettingsLaunchFailedTitle = "设置中心启动失败",
        SettingsLaunchFailedMessageFormat = "Process.Start 未返回进程实例。{0}路径：{1}",
        SettingsClosedImmediatelyTitle = "设置中心已立即关闭",
        SettingsClosedImmediatelyMessageFormat = "Path: {0}{1}ExitCode: {2}",
        AboutTitle = "关于 Smart Ring",
        AboutMessageFormat = "Smart Ring {0}\n鼠标效率应用程序",
        StartupFailedTitle = "错误",
        StartupFailedMessageFormat = "Smart Ring 启动失败：{0}",
        TrayOnboardingMessage = "Smart Ring 已在系统托盘中运行。\n\n可从托盘图标打开设置中心。\n若图标被隐藏，请先展开隐藏图标区域。",
    };

    /// <summary>
    /// Resolves the preferred tray language from the specified culture name.
    /// </summary>
    /// <param name="culture">The culture to resolve, or <c>null</c> for the current UI culture.</param>
    /// <returns>The selected tray language.</returns>
    public static TrayLanguage ResolveLanguage(CultureInfo? culture = null)
    {
        var cultureName = (culture ?? CultureInfo.CurrentUICulture).Name;
        // The prefix test ignores case, so "ZH-tw" also counts as Chinese.
        if (!cultureName.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return TrayLanguage.English;
        }

        // These are plain substring and suffix tests, not a parse of the script or region. For
        // example, "zh-Hant-TW" matches on "Hant", and "zh-Hans-HK" still becomes Traditional
        // because it ends with HK. "zh-CN" fails every test and becomes Simplified.
        return cultureName.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
               cultureName.EndsWith("TW", StringComparison.OrdinalIgnoreCase) ||
               cultureName.EndsWith("HK", StringComparison.OrdinalIgnoreCase) ||
               cultureName.EndsWith("MO", StringComparison.OrdinalIgnoreCase)
            ? TrayLanguage.TraditionalChinese
            : TrayLanguage.SimplifiedChinese;
    }

    /// <summary>
    /// Gets localized tray strings for the provided culture.
    /// </summary>
    /// <param name="culture">The culture to resolve, or <c>null</c> for the current UI culture.</param>
    /// <returns>The localized tray strings.</returns>
    public static TrayStrings ForCulture(CultureInfo? culture = null)
    {
        // The discard arm returns English for TrayLanguage.English and for any other value.
        return ResolveLanguage(culture) switch
        {
            TrayLanguage.TraditionalChinese => TraditionalChinese,
            TrayLanguage.SimplifiedChinese => SimplifiedChinese,
            _ => English,
        };
    }
}
