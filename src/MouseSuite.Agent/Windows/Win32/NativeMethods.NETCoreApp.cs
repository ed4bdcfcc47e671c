using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.Input;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal static unsafe class PInvoke
{
    [DllImport("GDI32.dll", EntryPoint = "DeleteObject", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL DeleteObject(HGDIOBJ ho);

    [DllImport("KERNEL32.dll", EntryPoint = "CloseHandle", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL CloseHandle(HANDLE hObject);

    [DllImport("KERNEL32.dll", EntryPoint = "FreeLibrary", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal static extern BOOL FreeLibrary(HMODULE hLibModule);

    [DllImport("SHELL32.dll", EntryPoint = "Shell_NotifyIconW", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal static extern BOOL Shell_NotifyIcon(NOTIFY_ICON_MESSAGE dwMessage, NOTIFYICONDATAW* lpData);

    [DllImport("USER32.dll", EntryPoint = "RegisterRawInputDevices", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal static extern BOOL RegisterRawInputDevices(RAWINPUTDEVICE* pRawInputDevices, uint uiNumDevices, uint cbSize);

    [DllImport("USER32.dll", EntryPoint = "GetRawInputData", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal static extern uint GetRawInputData(HRAWINPUT hRawInput, RAW_INPUT_DATA_COMMAND_FLAGS uiCommand, [Optional] void* pData, uint* pcbSize, uint cbSizeHeader);

    [DllImport("USER32.dll", EntryPoint = "GetRawInputDeviceInfoW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal static extern uint GetRawInputDeviceInfo([Optional] HANDLE hDevice, RAW_INPUT_DEVICE_INFO_COMMAND uiCommand, [Optional] void* pData, uint* pcbSize);

    [DllImport("USER32.dll", EntryPoint = "DefRawInputProc", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal static extern LRESULT DefRawInputProc(RAWINPUT** paRawInput, int nInput, uint cbSizeHeader);

    [DllImport("USER32.dll", EntryPoint = "DestroyMenu", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL DestroyMenu(HMENU hMenu);

    [DllImport("USER32.dll", EntryPoint = "CreateWindowExW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern HWND CreateWindowEx(WINDOW_EX_STYLE dwExStyle, [Optional] PCWSTR lpClassName, [Optional] PCWSTR lpWindowName, WINDOW_STYLE dwStyle, int X, int Y, int nWidth, int nHeight, [Optional] HWND hWndParent, [Optional] HMENU hMenu, [Optional] HINSTANCE hInstance, [Optional] void* lpParam);

    [DllImport("USER32.dll", EntryPoint = "DestroyWindow", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL DestroyWindow(HWND hWnd);

    [DllImport("USER32.dll", EntryPoint = "DefWindowProcW", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern LRESULT DefWindowProc(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);

    [DllImport("USER32.dll", EntryPoint = "DestroyIcon", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL DestroyIcon(HICON hIcon);

    [DllImport("USER32.dll", EntryPoint = "DestroyCursor", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL DestroyCursor(HCURSOR hCursor);

    [DllImport("USER32.dll", EntryPoint = "RegisterClassExW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern ushort RegisterClassEx(in WNDCLASSEXW param0);

    [DllImport("USER32.dll", EntryPoint = "PostQuitMessage", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern void PostQuitMessage(int nExitCode);

    [DllImport("USER32.dll", EntryPoint = "GetMessageW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL GetMessage(MSG* lpMsg, [Optional] HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("USER32.dll", EntryPoint = "TranslateMessage", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL TranslateMessage(MSG* lpMsg);

    [DllImport("USER32.dll", EntryPoint = "DispatchMessageW", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern LRESULT DispatchMessage(MSG* lpMsg);

    [DllImport("USER32.dll", EntryPoint = "RegisterWindowMessageW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern uint RegisterWindowMessage(PCWSTR lpString);

    [DllImport("USER32.dll", EntryPoint = "GetSystemMetrics", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern int GetSystemMetrics(SYSTEM_METRICS_INDEX nIndex);

    [DllImport("USER32.dll", EntryPoint = "CreatePopupMenu", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern HMENU CreatePopupMenu();

    [DllImport("USER32.dll", EntryPoint = "AppendMenuW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL AppendMenu(HMENU hMenu, MENU_ITEM_FLAGS uFlags, nuint uIDNewItem, [Optional] PCWSTR lpNewItem);

    [DllImport("USER32.dll", EntryPoint = "TrackPopupMenu", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL TrackPopupMenu(HMENU hMenu, TRACK_POPUP_MENU_FLAGS uFlags, int x, int y, [Optional] int nReserved, HWND hWnd, [Optional] RECT* prcRect);

    [DllImport("USER32.dll", EntryPoint = "LoadIconW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern HICON LoadIcon([Optional] HINSTANCE hInstance, PCWSTR lpIconName);

    [DllImport("USER32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern MESSAGEBOX_RESULT MessageBox([Optional] HWND hWnd, [Optional] PCWSTR lpText, [Optional] PCWSTR lpCaption, MESSAGEBOX_STYLE uType);

    [DllImport("USER32.dll", EntryPoint = "GetCursorPos", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL GetCursorPos(Point* lpPoint);

    [DllImport("USER32.dll", EntryPoint = "SetForegroundWindow", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern BOOL SetForegroundWindow(HWND hWnd);

    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    internal static BOOL Shell_NotifyIcon(NOTIFY_ICON_MESSAGE dwMessage, in NOTIFYICONDATAW lpData)
    {
        fixed (NOTIFYICONDATAW* plpData = &lpData)
        {
            return Shell_NotifyIcon(dwMessage, plpData);
        }
    }

    [SupportedOSPlatform("windows5.1.2600")]
    internal static BOOL RegisterRawInputDevices(scoped ReadOnlySpan<RAWINPUTDEVICE> pRawInputDevices, uint cbSize)
    {
        fixed (RAWINPUTDEVICE* ppRawInputDevices = &pRawInputDevices.GetPinnableReference())
        {
            return RegisterRawInputDevices(ppRawInputDevices, (uint)pRawInputDevices.Length, cbSize);
        }
    }

    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    internal static uint GetRawInputData(HRAWINPUT hRawInput, RAW_INPUT_DATA_COMMAND_FLAGS uiCommand, [Optional] Span<byte> pData, ref uint pcbSize, uint cbSizeHeader)
    {
        fixed (uint* ppcbSize = &pcbSize)
        {
            fixed (byte* ppData = &pData.GetPinnableReference())
            {
                return GetRawInputData(hRawInput, uiCommand, ppData, ppcbSize, cbSizeHeader);
            }
        }
    }

    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    internal static uint GetRawInputDeviceInfo([Optional] SafeHandle hDevice, RAW_INPUT_DEVICE_INFO_COMMAND uiCommand, [Optional] Span<byte> pData, ref uint pcbSize)
    {
        bool hDeviceAddRef = false;

        try
        {
            fixed (uint* ppcbSize = &pcbSize)
            {
                fixed (byte* ppData = &pData.GetPinnableReference())
                {
                    HANDLE __hDevice;

                    if (hDevice is not null)
                    {
                        hDevice.DangerousAddRef(ref hDeviceAddRef);
                        __hDevice = (HANDLE)hDevice.DangerousGetHandle();
                    }
                    else
                    {
                        __hDevice = (HANDLE)new IntPtr(0L);
                    }

                    return GetRawInputDeviceInfo(__hDevice, uiCommand, ppData, ppcbSize);
                }
            }
        }
        finally
        {
            if (hDeviceAddRef)
            {
                hDevice.DangerousRelease();
            }
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static HWND CreateWindowEx(WINDOW_EX_STYLE dwExStyle, [Optional] string lpClassName, [Optional] string lpWindowName, WINDOW_STYLE dwStyle, int X, int Y, int nWidth, int nHeight, [Optional] HWND hWndParent, [Optional] SafeHandle hMenu, [Optional] SafeHandle hInstance, [Optional] void* lpParam)
    {
        bool hMenuAddRef = false;
        bool hInstanceAddRef = false;

        try
        {
            fixed (char* ClassName = lpClassName)
            {
                fixed (char* WindowName = lpWindowName)
                {
                    HMENU __hMenu;

                    if (hMenu is not null)
                    {
                        hMenu.DangerousAddRef(ref hMenuAddRef);
                        __hMenu = (HMENU)hMenu.DangerousGetHandle();
                    }
                    else
                    {
                        __hMenu = (HMENU)new IntPtr(0L);
                    }

                    HINSTANCE __hInstance;

                    if (hInstance is not null)
                    {
                        hInstance.DangerousAddRef(ref hInstanceAddRef);
                        __hInstance = (HINSTANCE)hInstance.DangerousGetHandle();
                    }
                    else
                    {
                        __hInstance = (HINSTANCE)new IntPtr(0L);
                    }

                    return CreateWindowEx(dwExStyle, (PCWSTR)ClassName, (PCWSTR)WindowName, dwStyle, X, Y, nWidth, nHeight, hWndParent, __hMenu, __hInstance, lpParam);
                }
            }
        }
        finally
        {
            if (hMenuAddRef)
            {
                hMenu.DangerousRelease();
            }

            if (hInstanceAddRef)
            {
                hInstance.DangerousRelease();
            }
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static BOOL GetMessage(out MSG lpMsg, [Optional] HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
    {
        fixed (MSG* plpMsg = &lpMsg)
        {
            return GetMessage(plpMsg, hWnd, wMsgFilterMin, wMsgFilterMax);
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static BOOL TranslateMessage(in MSG lpMsg)
    {
        fixed (MSG* plpMsg = &lpMsg)
        {
            return TranslateMessage(plpMsg);
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static LRESULT DispatchMessage(in MSG lpMsg)
    {
        fixed (MSG* plpMsg = &lpMsg)
        {
            return DispatchMessage(plpMsg);
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static uint RegisterWindowMessage(string lpString)
    {
        fixed (char* lplpString = lpString)
        {
            return RegisterWindowMessage((PCWSTR)lplpString);
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static DestroyMenuSafeHandle CreatePopupMenu_SafeHandle()
    {
        DestroyMenuSafeHandle __result = new((nint)0, true);
        HMENU ret = CreatePopupMenu();
        Marshal.InitHandle(__result, (nint)ret);
        return __result;
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static BOOL AppendMenu(SafeHandle hMenu, MENU_ITEM_FLAGS uFlags, nuint uIDNewItem, [Optional] string lpNewItem)
    {
        bool hMenuAddRef = false;

        try
        {
            fixed (char* lpNewItem2 = lpNewItem)
            {
                HMENU __hMenu;

                if (hMenu is not null)
                {
                    hMenu.DangerousAddRef(ref hMenuAddRef);
                    __hMenu = (HMENU)hMenu.DangerousGetHandle();
                }
                else
                {
                    throw new ArgumentNullException(nameof(hMenu));
                }

                return AppendMenu(__hMenu, uFlags, uIDNewItem, (PCWSTR)lpNewItem2);
            }
        }
        finally
        {
            if (hMenuAddRef)
            {
                hMenu.DangerousRelease();
            }
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static DestroyIconSafeHandle LoadIcon([Optional] SafeHandle hInstance, string lpIconName)
    {
        bool hInstanceAddRef = false;

        try
        {
            fixed (char* lpIconName2 = lpIconName)
            {
                HINSTANCE __hInstance;

                if (hInstance is not null)
                {
                    hInstance.DangerousAddRef(ref hInstanceAddRef);
                    __hInstance = (HINSTANCE)hInstance.DangerousGetHandle();
                }
                else
                {
                    __hInstance = (HINSTANCE)new IntPtr(0L);
                }

                DestroyIconSafeHandle __result = new((nint)0, true);
                HICON ret = LoadIcon(__hInstance, (PCWSTR)lpIconName2);
                Marshal.InitHandle(__result, (nint)ret);
                return __result;
            }
        }
        finally
        {
            if (hInstanceAddRef)
            {
                hInstance.DangerousRelease();
            }
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static MESSAGEBOX_RESULT MessageBox([Optional] HWND hWnd, [Optional] string lpText, [Optional] string lpCaption, MESSAGEBOX_STYLE uType)
    {
        fixed (char* ppCaption = lpCaption)
        fixed (char* ppText = lpText)
        {
            return MessageBox(hWnd, (PCWSTR)ppText, (PCWSTR)ppCaption, uType);
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static BOOL GetCursorPos(out Point lpPoint)
    {
        fixed (Point* lplpPoint = &lpPoint)
        {
            return GetCursorPos(lplpPoint);
        }
    }
}
