/*
 * Builds a snapshot, without changing anything, of the USB devices and HID interfaces matching one
 * vendor and product id, using two SetupAPI enumerations. The first covers every present device
 * under the USB enumerator whose instance id contains VID_xxxx&PID_xxxx. The second covers every
 * present HID interface whose device path contains that text. Each match records its instance id,
 * a display name, and the MI_ and COL tokens parsed from it. HID interfaces are also opened with
 * zero access to read usage, usage page and report lengths, and the open error is recorded when
 * that fails. Each device info list is destroyed in a finally, even when enumeration throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace MouseSuite.Core.Input;

/// <summary>
/// Looks, read-only, through SetupAPI and HID at what Windows has present for the Smart Ring
/// A-001: its USB device nodes and HID interfaces, with the <c>MI_xx</c> and <c>COLxx</c> tokens
/// of each and whether its path can be opened. Off Windows the first SetupAPI call throws.
/// </summary>
public static partial class UsbAiKeyProbeInspector
{
    /// <summary>
    /// The A-001's USB vendor and product id, four hex digits each. The first commit does not hold
    /// them, so they come from <c>MOUSESUITE_A001_VID</c> and <c>MOUSESUITE_A001_PID</c>, and are
    /// <c>0000</c> when those are unset.
    /// </summary>
    public static string A001Vid { get; } = ReadDeviceId("MOUSESUITE_A001_VID");
    /// <summary>
    /// Both ids are read once, when the type is first used, so changing the variables later has no
    /// effect.
    /// </summary>
    public static string A001Pid { get; } = ReadDeviceId("MOUSESUITE_A001_PID");

    /// <summary>
    /// PRESENT limits results to connected devices, and ALLCLASSES with the "USB" enumerator lists
    /// every class. DEVICEINTERFACE makes the HID call enumerate interfaces of the given class
    /// GUID.
    /// </summary>
    private const uint DigcfPresent = 0x02;
    private const uint DigcfAllClasses = 0x04;
    private const uint DigcfDeviceInterface = 0x10;
    private const uint SpdrpDeviceDesc = 0x00;
    private const uint SpdrpFriendlyName = 0x0C;
    /// <summary>
    /// The error the enumeration ends with once past the last item.
    /// </summary>
    private const int ErrorNoMoreItems = 259;

    public static UsbAiKeyProbeSnapshot CaptureA001Snapshot()
    {
        // Example: ids 1A2B and 3C4D give VID_1A2B&PID_3C4D, matched without regard to case
        // against instance ids and device paths.
        var idToken = $"VID_{A001Vid}&PID_{A001Pid}";
        return new UsbAiKeyProbeSnapshot(A001Vid, A001Pid, FindUsbDevices(idToken), FindHidInterfaces(idToken));
    }

    /// <summary>Takes the interface token, such as <c>MI_01</c>, from an instance id or device path.</summary>
    public static string? ParseInterfaceToken(string? text) => ParseToken(InterfaceTokenPattern(), text);

    /// <summary>Takes the collection token, such as <c>COL04</c>, from an instance id or device path.</summary>
    public static string? ParseCollectionToken(string? text) => ParseToken(CollectionTokenPattern(), text);

    /// <summary>COL04 is the input collection the probe reads; COL05 the feature collection.</summary>
    public static UsbAiKeyProbeRole ResolveProbeRole(string? collectionToken) => collectionToken switch
    {
        "COL04" => UsbAiKeyProbeRole.Col04Input,
        "COL05" => UsbAiKeyProbeRole.Col05Feature,
        _ => UsbAiKeyProbeRole.None
    };

    /// <summary>
    /// Accepts exactly four hex digits after trimming, in upper case, so " 1a2b " gives "1A2B"; an
    /// unset, longer or non-hex value gives the default.
    /// </summary>
    private static string ReadDeviceId(string variableName)
    {
        var value = Environment.GetEnvironmentVariable(variableName)?.Trim();
        return value is { Length: 4 } && value.All(Uri.IsHexDigit) ? value.ToUpperInvariant() : "0000";
    }

    /// <summary>
    /// Returns the first match in upper case, so "...&amp;mi_01#..." gives "MI_01"; null text or no
    /// match gives null.
    /// </summary>
    private static string? ParseToken(Regex pattern, string? text)
    {
        var match = pattern.Match(text ?? string.Empty);
        return match.Success ? match.Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Matches MI_ followed by two hex digits anywhere in the text, in either case.
    /// </summary>
    [GeneratedRegex(@"MI_[0-9A-F]{2}", RegexOptions.IgnoreCase)]
    private static partial Regex InterfaceTokenPattern();

    [GeneratedRegex(@"COL[0-9A-F]{2}", RegexOptions.IgnoreCase)]
    private static partial Regex CollectionTokenPattern();

    private static List<UsbAiKeyUsbDevice> FindUsbDevices(string idToken)
    {
        var devices = new List<UsbAiKeyUsbDevice>();
        // No class GUID is passed, so the "USB" enumerator string alone picks the devices.
        var set = SetupDiGetClassDevs(0, "USB", 0, DigcfPresent | DigcfAllClasses);
        // -1 is INVALID_HANDLE_VALUE, which SetupDiGetClassDevs returns on failure.
        if (set == -1)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetClassDevs(USB) failed.");
        }

        try
        {
            // cbSize must be set before the first call; the same struct is reused on every index.
            var info = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // Stops when SetupDiEnumDeviceInfo returns false past the last index; here the final
            // error is not checked.
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref info); index++)
            {
                var instanceId = GetInstanceId(set, ref info);
                if (instanceId.Contains(idToken, StringComparison.OrdinalIgnoreCase))
                {
                    devices.Add(new UsbAiKeyUsbDevice(instanceId, GetFriendlyName(set, ref info), ParseInterfaceToken(instanceId), ParseCollectionToken(instanceId)));
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        return devices;
    }

    private static List<UsbAiKeyHidInterface> FindHidInterfaces(string idToken)
    {
        var interfaces = new List<UsbAiKeyHidInterface>();
        HidD_GetHidGuid(out var hidGuid);
        // Lists the present interfaces of the HID class GUID instead of devices.
        var set = SetupDiGetClassDevs(ref hidGuid, null, 0, DigcfPresent | DigcfDeviceInterface);
        if (set == -1)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetClassDevs(HID) failed.");
        }

        try
        {
            var interfaceData = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            // A deviceInfoData of 0 enumerates interfaces across the whole set.
            for (uint index = 0; SetupDiEnumDeviceInterfaces(set, 0, ref hidGuid, index, ref interfaceData); index++)
            {
                // A fresh struct for each interface, filled by GetDevicePath, so the instance id
                // and name that follow belong to that interface's device.
                var info = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
                var devicePath = GetDevicePath(set, ref interfaceData, ref info);
                if (!devicePath.Contains(idToken, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var instanceId = GetInstanceId(set, ref info);
                // The instance id is tried first, then the path; the role follows from the token,
                // so COL04 gives Col04Input and anything else gives None.
                var collectionToken = ParseCollectionToken(instanceId) ?? ParseCollectionToken(devicePath);
                // An interface that cannot be opened is still listed, with zero capabilities and
                // its open error.
                var createFileSuccess = TryReadCaps(devicePath, out var capabilities, out var openError);
                interfaces.Add(new UsbAiKeyHidInterface(
                    devicePath,
                    instanceId,
                    GetFriendlyName(set, ref info),
                    ParseInterfaceToken(instanceId) ?? ParseInterfaceToken(devicePath),
                    collectionToken,
                    ResolveProbeRole(collectionToken),
                    capabilities.UsagePage,
                    capabilities.Usage,
                    capabilities.InputReportByteLength,
                    capabilities.FeatureReportByteLength,
                    createFileSuccess,
                    openError));
            }

            // The loop stops on any failure. Ending with ERROR_NO_MORE_ITEMS or no error is
            // normal, and any other error throws after the list is freed.
            var lastError = Marshal.GetLastWin32Error();
            if (lastError is not 0 and not ErrorNoMoreItems)
            {
                throw new Win32Exception(lastError, "SetupDiEnumDeviceInterfaces failed.");
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        return interfaces;
    }

    /// <summary>Opens the path without read or write access, which is enough to read its HID capabilities.</summary>
    private static bool TryReadCaps(string devicePath, out HIDP_CAPS capabilities, out string? openError)
    {
        // Callers get zeros when opening or reading the capabilities does not succeed.
        capabilities = default;
        // Zero access with read and write sharing; the handle is closed when the method returns.
        using var handle = CreateFile(devicePath, 0, FileShare.ReadWrite, 0, FileMode.Open, 0, 0);
        if (handle.IsInvalid)
        {
            openError = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }

        openError = null;
        // True means only that the open worked; if no preparsed data is returned, the capabilities
        // stay zero.
        if (HidD_GetPreparsedData(handle, out var preparsed))
        {
            try
            {
                HidP_GetCaps(preparsed, out capabilities);
            }
            finally
            {
                HidD_FreePreparsedData(preparsed);
            }
        }

        return true;
    }

    private static string GetInstanceId(nint set, ref SP_DEVINFO_DATA info)
    {
        // A 512-character buffer; on failure the id is an empty string.
        var buffer = new StringBuilder(512);
        return SetupDiGetDeviceInstanceId(set, ref info, buffer, buffer.Capacity, out _) ? buffer.ToString() : string.Empty;
    }

    private static string GetFriendlyName(nint set, ref SP_DEVINFO_DATA info)
    {
        // The friendly name is tried first, then the device description; if both fail, the name is
        // empty.
        foreach (var property in new[] { SpdrpFriendlyName, SpdrpDeviceDesc })
        {
            var buffer = new byte[1024];
            if (SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, buffer, (uint)buffer.Length, out var required))
            {
                // required is the byte count of the UTF-16 value, and its trailing NULs are
                // trimmed.
                return Encoding.Unicode.GetString(buffer, 0, (int)required).TrimEnd('\0');
            }
        }

        return string.Empty;
    }

    private static string GetDevicePath(nint set, ref SP_DEVICE_INTERFACE_DATA interfaceData, ref SP_DEVINFO_DATA info)
    {
        // This first call only reports the size needed; its failure for lack of a buffer is
        // expected and ignored.
        SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, 0, 0, out var required, ref info);
        var detail = Marshal.AllocHGlobal((int)required);
        try
        {
            // cbSize is the size of the fixed part: a DWORD and one WCHAR, padded on 64-bit.
            Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
            if (!SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, detail, required, out _, ref info))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetDeviceInterfaceDetail failed.");
            }

            // The path starts right after the 4-byte cbSize field.
            return Marshal.PtrToStringUni(detail + 4) ?? string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(detail);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public nint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public nint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HIDP_CAPS
    {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;
        /// <summary>
        /// After the five fields read here, HIDP_CAPS has 17 reserved values and 10 count fields;
        /// Rest holds those 27 so the struct's size matches.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)]
        public ushort[] Rest;
    }

    /// <summary>
    /// Two overloads: a null class pointer for the USB enumerator query, and a GUID passed by
    /// reference for the HID query.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(nint classGuid, string? enumerator, nint hwndParent, uint flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, nint hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(nint deviceInfoSet, nint deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(nint deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, nint deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, out uint requiredSize, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceId(nint deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(nint deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(nint deviceInfoSet);

    [DllImport("hid.dll")]
    private static extern void HidD_GetHidGuid(out Guid hidGuid);

    /// <summary>
    /// Taking the SafeFileHandle keeps the handle from being closed while the call is running.
    /// </summary>
    [DllImport("hid.dll")]
    private static extern bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, out nint preparsedData);

    [DllImport("hid.dll")]
    private static extern bool HidD_FreePreparsedData(nint preparsedData);

    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(nint preparsedData, out HIDP_CAPS capabilities);

    /// <summary>
    /// On failure the returned handle reads IsInvalid, and the reason comes from GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, FileShare shareMode, nint securityAttributes, FileMode creationDisposition, uint flagsAndAttributes, nint templateFile);
}
