namespace MouseSuite.Core.Input;

/// <summary>What a HID interface of the A-001 is to the AI-key probe, by its top-level collection.</summary>
public enum UsbAiKeyProbeRole
{
    None,
    /// <summary>COL04: the input collection that reports the AI key.</summary>
    Col04Input,
    /// <summary>COL05: the feature collection.</summary>
    Col05Feature,
}

/// <summary>A USB device node present for the A-001's ids.</summary>
public sealed record UsbAiKeyUsbDevice(
    string InstanceId,
    string FriendlyName,
    string? InterfaceToken,
    string? CollectionToken);

/// <summary>A HID interface present for the A-001's ids, with what opening it told.</summary>
public sealed record UsbAiKeyHidInterface(
    string DevicePath,
    string InstanceId,
    string FriendlyName,
    string? InterfaceToken,
    string? CollectionToken,
    UsbAiKeyProbeRole ProbeRole,
    ushort UsagePage,
    ushort Usage,
    int ReportLength,
    int FeatureReportLength,
    bool CreateFileSuccess,
    string? OpenError)
{
    /// <summary>Gets whether the probe's second stage would read this interface.</summary>
    public bool IsProbeCandidate => ProbeRole != UsbAiKeyProbeRole.None && CreateFileSuccess;
}

/// <summary>A read-only look at the USB devices and HID interfaces present for one vendor and product id.</summary>
public sealed record UsbAiKeyProbeSnapshot(
    string TargetVid,
    string TargetPid,
    IReadOnlyList<UsbAiKeyUsbDevice> UsbDevices,
    IReadOnlyList<UsbAiKeyHidInterface> HidInterfaces);
