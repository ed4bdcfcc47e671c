/*
 * Loads overlay rendering settings from the "overlayRender" section of a JSON file, falls back to
 * the built-in defaults, and derives the pixel sizes used to draw badges and icons. LoadOrDefault
 * finds a file, reads each value with a case-insensitive lookup that falls back on its own when
 * the entry is missing or has the wrong type, and passes every result it returns through
 * ApplyRuntimeOverrides. That step turns on the test overrides only when the process has the
 * --test-mode argument and the matching environment variable equals "1", and then logs the final
 * values. The computed properties form a chain: the scale factors give BadgeDiameterPx and
 * RequestedIconPx, and MaxSafeIconPx caps the request to give IconDrawPx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Serilog;

namespace MouseSuite.UI.Rendering;

/// <summary>
/// All properties are init-only, so values are fixed when an instance is built and changed only by
/// copying it with a `with` expression.
/// </summary>
internal sealed record OverlayRenderSettings
{
    /// <summary>
    /// When the rotation override is on, this value replaces GlobalRotationOffsetDeg entirely
    /// rather than being added to it.
    /// </summary>
    private const float DebugRotationOverrideDeg = 90.0f;
    /// <summary>
    /// Hard ceiling for the ratio: a configured 0.9 is treated as 0.75, while 0.5 passes through
    /// unchanged.
    /// </summary>
    private const float AbsoluteMaxIconToBadgeRatio = 0.75f;

    public const float DefaultHexBaseRotationDeg = 30.0f;
    public const float DefaultGlobalRotationOffsetDeg = 0.0f;
    public const float DefaultBadgeScaleFactor = 1.15f;
    public const float DefaultIconScaleFactor = 1.45f;
    public const float DefaultBaseBadgeDiameterPx = 56.0f;
    public const float DefaultBaseIconPx = 32.0f;
    public const float DefaultIconToBadgeRatio = 0.65f;
    public const bool DefaultEnableShadow = true;
    public const bool DefaultEnableSideFace = true;
    public const bool DefaultEnableTopFace = true;
    /// <summary>
    /// -1 selects no single petal; ClampDebugDrawOnlyPetalIndex also returns it for out-of-range
    /// input.
    /// </summary>
    public const int DefaultDebugDrawOnlyPetalIndex = -1;
    public const bool DefaultDebugOverlayPanelEnabled = false;

    public float HexBaseRotationDeg { get; init; } = DefaultHexBaseRotationDeg;
    public float GlobalRotationOffsetDeg { get; init; } = DefaultGlobalRotationOffsetDeg;
    public float BadgeScaleFactor { get; init; } = DefaultBadgeScaleFactor;
    public float IconScaleFactor { get; init; } = DefaultIconScaleFactor;
    public float BaseBadgeDiameterPx { get; init; } = DefaultBaseBadgeDiameterPx;
    public float BaseIconPx { get; init; } = DefaultBaseIconPx;
    public float IconToBadgeRatio { get; init; } = DefaultIconToBadgeRatio;
    public bool EnableShadow { get; init; } = DefaultEnableShadow;
    public bool EnableSideFace { get; init; } = DefaultEnableSideFace;
    public bool EnableTopFace { get; init; } = DefaultEnableTopFace;
    public int DebugDrawOnlyPetalIndex { get; init; } = DefaultDebugDrawOnlyPetalIndex;
    public bool DebugOverlayPanelEnabled { get; init; } = DefaultDebugOverlayPanelEnabled;
    /// <summary>
    /// Stays "(default)" only when no file was found; otherwise it holds the found path, even if
    /// that file failed to parse or lacked the section.
    /// </summary>
    public string SourcePath { get; init; } = "(default)";
    /// <summary>
    /// The test fields are set by LoadOrDefault and ApplyRuntimeOverrides, never read from the
    /// file.
    /// </summary>
    public bool IsTestMode { get; init; }
    public bool TestRotationOverrideEnabled { get; init; }
    public float TestRotationOverrideDeg { get; init; }
    public bool TestIconScale2xEnabled { get; init; }

    public float EffectiveHexBaseRotationDeg => HexBaseRotationDeg;

    /// <summary>
    /// Example: a configured offset of 15 with the override on yields 90, not 105.
    /// </summary>
    public float EffectiveGlobalRotationOffsetDeg => TestRotationOverrideEnabled
        ? TestRotationOverrideDeg
        : GlobalRotationOffsetDeg;

    public float EffectiveBadgeScaleFactor => BadgeScaleFactor;

    /// <summary>
    /// With the defaults, 1.45 becomes 2.9.
    /// </summary>
    public float EffectiveIconScaleFactor => TestIconScale2xEnabled
        ? IconScaleFactor * 2.0f
        : IconScaleFactor;

    /// <summary>
    /// The Actual properties mirror the Effective ones and are what the startup log reports.
    /// </summary>
    public float ActualHexBaseRotationDeg => EffectiveHexBaseRotationDeg;
    public float ActualGlobalRotationOffsetDeg => EffectiveGlobalRotationOffsetDeg;
    public float ActualBadgeScaleFactor => EffectiveBadgeScaleFactor;
    public float ActualIconScaleFactor => EffectiveIconScaleFactor;

    /// <summary>
    /// Rounded to the nearest pixel and never below 1: 56 × 1.15 = 64.4 gives 64.
    /// </summary>
    public int BadgeDiameterPx =>
        Math.Max(1, (int)MathF.Round(BaseBadgeDiameterPx * EffectiveBadgeScaleFactor));

    /// <summary>
    /// Defaults: 32 × 1.45 = 46.4 gives 46; with the 2x test, 32 × 2.9 = 92.8 gives 93.
    /// </summary>
    public int RequestedIconPx =>
        Math.Max(1, (int)MathF.Round(BaseIconPx * EffectiveIconScaleFactor));

    public float EffectiveIconToBadgeRatio =>
        MathF.Min(IconToBadgeRatio, AbsoluteMaxIconToBadgeRatio);

    /// <summary>
    /// Floored so the icon never exceeds the ratio: 64 × 0.65 = 41.6 gives 41.
    /// </summary>
    public int MaxSafeIconPx =>
        Math.Max(1, (int)MathF.Floor(BadgeDiameterPx * EffectiveIconToBadgeRatio));

    /// <summary>
    /// Defaults give min(46, 41) = 41. The 2x test raises the request to 93, but the draw size
    /// stays 41 because the cap depends only on the badge.
    /// </summary>
    public int IconDrawPx =>
        Math.Max(1, Math.Min(RequestedIconPx, MaxSafeIconPx));

    /// <summary>
    /// The icon rectangle is square; both sides use IconDrawPx.
    /// </summary>
    public int IconDestRectWidthPx => IconDrawPx;

    public int IconDestRectHeightPx => IconDrawPx;

    /// <summary>
    /// Exceptions from reading or parsing the file are caught and logged, and defaults are returned
    /// instead.
    /// </summary>
    public static OverlayRenderSettings LoadOrDefault(ILogger logger)
    {
        // This instance is the starting point for every fallback path below.
        var defaults = new OverlayRenderSettings();
        var configPath = ResolveConfigPath();

        if (configPath is null)
        {
            logger.Information(
                "Overlay render settings not found. Using defaults. HexBaseRotationDeg={HexBaseRotationDeg}, GlobalRotationOffsetDeg={GlobalRotationOffsetDeg}",
                defaults.HexBaseRotationDeg,
                defaults.GlobalRotationOffsetDeg);

            // Test mode is still detected with no file present, so the runtime overrides can
            // apply.
            return ApplyRuntimeOverrides(defaults with
            {
                IsTestMode = IsTestModeEnabled()
            }, logger);
        }

        try
        {
            // The whole file is read at once, and any I/O or JSON error goes to the catch block.
            // Values are copied out as plain floats, ints and bools before the document is
            // disposed.
            using var document = JsonDocument.Parse(File.ReadAllText(configPath));
            // If the root is not a JSON object, EnumerateObject throws, and the catch block falls
            // back to defaults.
            if (!TryGetOverlayRenderSection(document.RootElement, out var section))
            {
                logger.Warning(
                    "Overlay render settings file missing overlayRender section. Path={Path}. Using defaults.",
                    configPath);

                return ApplyRuntimeOverrides(defaults with
                {
                    SourcePath = configPath,
                    IsTestMode = IsTestModeEnabled()
                }, logger);
            }

            // Each key falls back on its own, so a file setting only badgeScaleFactor changes only
            // that value. If the section is not an object, the lookups throw and the whole load
            // falls back to defaults.
            var loaded = new OverlayRenderSettings
            {
                HexBaseRotationDeg = TryGetFloat(section, "hexBaseRotationDeg", DefaultHexBaseRotationDeg),
                GlobalRotationOffsetDeg = TryGetFloat(section, "globalRotationOffsetDeg", DefaultGlobalRotationOffsetDeg),
                BadgeScaleFactor = TryGetFloat(section, "badgeScaleFactor", DefaultBadgeScaleFactor),
                IconScaleFactor = TryGetFloat(section, "iconScaleFactor", DefaultIconScaleFactor),
                BaseBadgeDiameterPx = TryGetFloat(section, "baseBadgeDiameterPx", DefaultBaseBadgeDiameterPx),
                BaseIconPx = TryGetFloat(section, "baseIconPx", DefaultBaseIconPx),
                IconToBadgeRatio = TryGetFloat(section, "iconToBadgeRatio", DefaultIconToBadgeRatio),
                EnableShadow = TryGetBool(section, "enableShadow", DefaultEnableShadow),
                EnableSideFace = TryGetBool(section, "enableSideFace", DefaultEnableSideFace),
                EnableTopFace = TryGetBool(section, "enableTopFace", DefaultEnableTopFace),
                DebugDrawOnlyPetalIndex = ClampDebugDrawOnlyPetalIndex(
                    TryGetInt(section, "debugDrawOnlyPetalIndex", DefaultDebugDrawOnlyPetalIndex)),
                DebugOverlayPanelEnabled = TryGetBool(section, "debugOverlayPanelEnabled", DefaultDebugOverlayPanelEnabled),
                SourcePath = configPath,
                IsTestMode = IsTestModeEnabled()
            };

            return ApplyRuntimeOverrides(loaded, logger);
        }
        catch (Exception ex)
        {
            logger.Warning(ex,
                "Failed to load overlay render settings. Path={Path}. Using defaults. HexBaseRotationDeg={HexBaseRotationDeg}, GlobalRotationOffsetDeg={GlobalRotationOffsetDeg}",
                configPath,
                defaults.HexBaseRotationDeg,
                defaults.GlobalRotationOffsetDeg);

            return ApplyRuntimeOverrides(defaults with
            {
                SourcePath = configPath ?? "(default)",
                IsTestMode = IsTestModeEnabled()
            }, logger);
        }
    }

    /// <summary>
    /// The test fields are always overwritten here, whatever the incoming settings hold, so the
    /// environment decides them at load time.
    /// </summary>
    private static OverlayRenderSettings ApplyRuntimeOverrides(OverlayRenderSettings settings, ILogger logger)
    {
        var rotationOverrideEnabled = ShouldEnableRotationOverride(settings.IsTestMode);
        var iconScale2xEnabled = ShouldEnableIconScaleTest2x(settings.IsTestMode);

        var result = settings with
        {
            TestRotationOverrideEnabled = rotationOverrideEnabled,
            TestRotationOverrideDeg = rotationOverrideEnabled ? DebugRotationOverrideDeg : 0.0f,
            TestIconScale2xEnabled = iconScale2xEnabled
        };

        // The Effective log fields are filled from the Actual properties, which return the same
        // values.
        logger.Information(
            "Overlay render settings active. " +
            "SourcePath={SourcePath}, " +
            "HexBaseRotationDeg={HexBaseRotationDeg}, " +
            "GlobalRotationOffsetDeg={GlobalRotationOffsetDeg}, " +
            "EffectiveHexBaseRotationDeg={EffectiveHexBaseRotationDeg}, " +
            "EffectiveGlobalRotationOffsetDeg={EffectiveGlobalRotationOffsetDeg}, " +
            "BadgeScaleFactor={BadgeScaleFactor}, " +
            "IconScaleFactor={IconScaleFactor}, " +
            "BaseBadgeDiameterPx={BaseBadgeDiameterPx}, " +
            "BaseIconPx={BaseIconPx}, " +
            "IconToBadgeRatio={IconToBadgeRatio}, " +
            "EffectiveIconToBadgeRatio={EffectiveIconToBadgeRatio}, " +
            "BadgeDiameterPx={BadgeDiameterPx}, " +
            "RequestedIconPx={RequestedIconPx}, " +
            "IconDrawPx={IconDrawPx}, " +
            "EnableShadow={EnableShadow}, " +
            "EnableSideFace={EnableSideFace}, " +
            "EnableTopFace={EnableTopFace}, " +
            "DebugDrawOnlyPetalIndex={DebugDrawOnlyPetalIndex}, " +
            "DebugOverlayPanelEnabled={DebugOverlayPanelEnabled}, " +
            "TestMode={IsTestMode}, " +
            "TestRotationOverrideEnabled={TestRotationOverrideEnabled}, " +
            "TestRotationOverrideDeg={TestRotationOverrideDeg}, " +
            "TestIconScale2xEnabled={TestIconScale2xEnabled}",
            result.SourcePath,
            result.HexBaseRotationDeg,
            result.GlobalRotationOffsetDeg,
            result.ActualHexBaseRotationDeg,
            result.ActualGlobalRotationOffsetDeg,
            result.ActualBadgeScaleFactor,
            result.ActualIconScaleFactor,
            result.BaseBadgeDiameterPx,
            result.BaseIconPx,
            result.IconToBadgeRatio,
            result.EffectiveIconToBadgeRatio,
            result.BadgeDiameterPx,
            result.RequestedIconPx,
            result.IconDrawPx,
            result.EnableShadow,
            result.EnableSideFace,
            result.EnableTopFace,
            result.DebugDrawOnlyPetalIndex,
            result.DebugOverlayPanelEnabled,
            result.IsTestMode,
            result.TestRotationOverrideEnabled,
            result.TestRotationOverrideEnabled ? result.TestRotationOverrideDeg : 0.0f,
            result.TestIconScale2xEnabled);

        return result;
    }

    /// <summary>
    /// The arguments are scanned on each call. The match is exact apart from case, so "--TEST-MODE"
    /// counts but "--test-mode=1" does not.
    /// </summary>
    private static bool IsTestModeEnabled()
    {
        return Environment.GetCommandLineArgs().Any(arg =>
            string.Equals(arg, "--test-mode", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ShouldEnableRotationOverride(bool isTestMode)
    {
        // Both conditions are needed, and the variable must be exactly "1"; values such as "true"
        // leave the override off.
        return isTestMode && Environment.GetEnvironmentVariable("MOUSESUITE_TEST_ROTATION_OVERRIDE") == "1";
    }

    private static bool ShouldEnableIconScaleTest2x(bool isTestMode)
    {
        return isTestMode && Environment.GetEnvironmentVariable("MOUSESUITE_TEST_ICON_SCALE_2X") == "1";
    }

    /// <summary>
    /// Search order: the Config folder beside the executable, trying both file names; then up to
    /// eight directories, starting with the base directory and moving to its parents. At each
    /// level, MouseSuite.Agent is checked before MouseSuite.UI for each name. The first existing
    /// file wins, and null means none was found.
    /// </summary>
    private static string? ResolveConfigPath()
    {
        var configFileNames = GetConfigFileNames();

        var exeDir = AppContext.BaseDirectory;

        foreach (var configFileName in configFileNames)
        {
            var publishedCandidate = Path.Combine(exeDir, "Config", configFileName);
            if (File.Exists(publishedCandidate))
                return publishedCandidate;
        }

        var dir = new DirectoryInfo(exeDir);
        const int maxUpwardSearchDepth = 8;

        // The counter includes the base directory itself, and the loop stops early at the
        // filesystem root, where Parent is null.
        for (var i = 0; i < maxUpwardSearchDepth && dir is not null; i++, dir = dir.Parent)
        {
            foreach (var configFileName in configFileNames)
            {
                var agentCandidate = Path.Combine(
                    dir.FullName,
                    "MouseSuite.Agent",
                    "Config",
                    configFileName);

                if (File.Exists(agentCandidate))
                    return agentCandidate;

                var uiCandidate = Path.Combine(
                    dir.FullName,
                    "MouseSuite.UI",
                    "Config",
                    configFileName);

                if (File.Exists(uiCandidate))
                    return uiCandidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Two settings give the same key when theme, badge size, draw size, requested size and the 2x
    /// flag match. Rotation, face and shadow flags do not affect the key.
    /// </summary>
    public string GetIconRenderKey(bool isDarkMode)
    {
        return
            $"winui-rtb|theme={(isDarkMode ? "dark" : "light")}|badge={BadgeDiameterPx}|iconDraw={IconDrawPx}|iconReq={RequestedIconPx}|icon2x={(TestIconScale2xEnabled ? 1 : 0)}";
    }

    /// <summary>
    /// The underscore name is tried before the dotted name at each location.
    /// </summary>
    private static IEnumerable<string> GetConfigFileNames()
    {
        yield return "overlay_render.json";
        yield return "overlay.render.json";
    }

    /// <summary>
    /// Returns the first property whose name matches regardless of case; its value may be of any
    /// JSON kind.
    /// </summary>
    private static bool TryGetOverlayRenderSection(
        JsonElement root,
        out JsonElement section)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, "overlayRender", StringComparison.OrdinalIgnoreCase))
            {
                section = property.Value;
                return true;
            }
        }

        section = default;
        return false;
    }

    /// <summary>
    /// The first case-insensitive match decides the result: a non-number value stops the search and
    /// returns the fallback, even if a later duplicate key holds a number. The double is narrowed
    /// to float.
    /// </summary>
    private static float TryGetFloat(JsonElement section, string propertyName, float fallback)
    {
        foreach (var property in section.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                continue;

            if (property.Value.ValueKind != JsonValueKind.Number)
                break;

            return property.Value.TryGetDouble(out var value)
                ? (float)value
                : fallback;
        }

        return fallback;
    }

    /// <summary>
    /// TryGetInt32 fails for fractions such as 2.5 or for values outside the int range, and both
    /// cases return the fallback.
    /// </summary>
    private static int TryGetInt(JsonElement section, string propertyName, int fallback)
    {
        foreach (var property in section.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                continue;

            if (property.Value.ValueKind != JsonValueKind.Number)
                break;

            return property.Value.TryGetInt32(out var value)
                ? value
                : fallback;
        }

        return fallback;
    }

    /// <summary>
    /// Only JSON true or false is accepted; the string "true" or the number 1 returns the fallback.
    /// </summary>
    private static bool TryGetBool(JsonElement section, string propertyName, bool fallback)
    {
        foreach (var property in section.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                continue;

            return property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? property.Value.GetBoolean()
                : fallback;
        }

        return fallback;
    }

    /// <summary>
    /// Any value below 0 or above 7 becomes -1.
    /// </summary>
    private static int ClampDebugDrawOnlyPetalIndex(int value)
    {
        return value is < 0 or > 7
            ? DefaultDebugDrawOnlyPetalIndex
            : value;
    }
}
