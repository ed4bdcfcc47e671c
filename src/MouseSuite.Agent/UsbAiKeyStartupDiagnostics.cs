/*
 * Logs what UsbAiKeyProbeInspector reports about the USB devices and HID interfaces for its target
 * vendor and product IDs. It takes one snapshot and stops with a warning when both lists are
 * empty. Otherwise it logs the counts, the first HID path for each of two probe roles, and then
 * one line per USB device and one per HID interface. Any exception is caught and logged as a
 * warning, so a failed snapshot never stops the caller.
 */
using MouseSuite.Core.Input;
using Serilog;

namespace MouseSuite.Agent;

/// <summary>
/// Logs startup topology evidence for the AIKEY USB probe.
/// </summary>
internal static class UsbAiKeyStartupDiagnostics
{
    /// <summary>
    /// Logs a read-only snapshot of A-001 USB/HID visibility.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public static void LogUsbA001Topology(ILogger logger)
    {
        // Both the capture and all the logging sit inside this try, so an exception at any step
        // ends the method with a warning instead of throwing.
        try
        {
            var snapshot = UsbAiKeyProbeInspector.CaptureA001Snapshot();
            // It returns early only when both lists are empty; if one list has entries, all the
            // logging below still runs.
            if (snapshot.UsbDevices.Count == 0 && snapshot.HidInterfaces.Count == 0)
            {
                logger.Warning(
                    "[USB-AI] No VID_{Vid}&PID_{Pid} USB/HID paths are currently present.",
                    snapshot.TargetVid,
                    snapshot.TargetPid);
                return;
            }

            logger.Information(
                "[USB-AI] Startup topology snapshot for VID_{Vid}&PID_{Pid}. UsbPaths={UsbPathCount} HidPaths={HidPathCount}",
                snapshot.TargetVid,
                snapshot.TargetPid,
                snapshot.UsbDevices.Count,
                snapshot.HidInterfaces.Count);

            // FirstOrDefault picks the first HID path with the Col04Input role, or null when there
            // is none; null is logged as "<missing>".
            var suggestedInputPath = snapshot.HidInterfaces
                .Where(path => path.ProbeRole == UsbAiKeyProbeRole.Col04Input)
                .Select(path => path.DevicePath)
                .FirstOrDefault();
            // This applies the same first-match rule for the Col05Feature role; if several paths
            // share the role, only the first in snapshot order is named.
            var suggestedFeaturePath = snapshot.HidInterfaces
                .Where(path => path.ProbeRole == UsbAiKeyProbeRole.Col05Feature)
                .Select(path => path.DevicePath)
                .FirstOrDefault();

            logger.Information(
                "[USB-AI] Second-stage probe targets. COL04InputTarget={Col04InputTarget} COL05FeatureTarget={Col05FeatureTarget}",
                suggestedInputPath ?? "<missing>",
                suggestedFeaturePath ?? "<missing>");

            foreach (var device in snapshot.UsbDevices)
            {
                logger.Information(
                    "[USB-AI] USB InstanceId={InstanceId} FriendlyName={FriendlyName} MI={InterfaceToken} COL={CollectionToken}",
                    device.InstanceId,
                    device.FriendlyName,
                    device.InterfaceToken ?? "<none>",
                    device.CollectionToken ?? "<none>");
            }

            foreach (var path in snapshot.HidInterfaces)
            {
                // UsagePage and Usage are written as four-digit hex, so a value of 12 appears as
                // 0x000C.
                logger.Information(
                    "[USB-AI] HID Path={DevicePath} InstanceId={InstanceId} FriendlyName={FriendlyName} MI={InterfaceToken} COL={CollectionToken} Role={ProbeRole} UsagePage=0x{UsagePage:X4} Usage=0x{Usage:X4} InputReportLength={ReportLength} FeatureReportLength={FeatureReportLength} Candidate={Candidate} CreateFileSuccess={CreateFileSuccess} OpenError={OpenError}",
                    path.DevicePath,
                    path.InstanceId,
                    path.FriendlyName,
                    path.InterfaceToken ?? "<none>",
                    path.CollectionToken ?? "<none>",
                    path.ProbeRole,
                    path.UsagePage,
                    path.Usage,
                    path.ReportLength,
                    path.FeatureReportLength,
                    path.IsProbeCandidate,
                    path.CreateFileSuccess,
                    path.OpenError ?? "<none>");
            }
        }
        catch (Exception exception)
        {
            // The exception object is passed to the logger so its details are kept, and the method
            // then returns normally.
            logger.Warning(exception, "[USB-AI] Startup topology snapshot failed.");
        }
    }
}
