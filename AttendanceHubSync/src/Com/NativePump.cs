/*
 * Win32 and COM entry points for running a single-threaded apartment. CoInitializeEx and
 * CoUninitialize bracket COM use on a thread. MsgWaitForMultipleObjectsEx blocks until a handle
 * signals, input arrives or the timeout ends. PeekMessage, TranslateMessage and DispatchMessage
 * then drain the queued messages.
 */
using System.Runtime.InteropServices;

namespace AttendanceHub.Sync.Com;

/// <summary>P/Invoke helpers for STA apartment message pumping.</summary>
internal static class NativePump
{
    public const uint QS_ALLINPUT = 0x04FF;
    /// <summary>
    /// With QS_ALLINPUT as the wake mask, this flag also wakes the wait for input that is already
    /// queued but not yet removed.
    /// </summary>
    public const uint MWMO_INPUTAVAILABLE = 0x0004;
    public const uint WAIT_OBJECT_0 = 0x00000000;
    /// <summary>
    /// A return of WAIT_OBJECT_0 plus the handle count means input is queued, not that a handle was
    /// signalled.
    /// </summary>
    public const uint WAIT_TIMEOUT = 0x00000102;
    public const uint WAIT_FAILED = 0xFFFFFFFF;
    public const uint PM_REMOVE = 0x0001;
    /// <summary>
    /// These are ORed together for apartment-threaded init; every successful CoInitializeEx needs a
    /// matching CoUninitialize on the same thread.
    /// </summary>
    public const uint COINIT_APARTMENTTHREADED = 0x2;
    public const uint COINIT_DISABLE_OLE1DDE = 0x4;

    [DllImport("ole32.dll", EntryPoint = "CoInitializeEx")]
    public static extern int CoInitializeEx(nint pvReserved, uint dwCoInit);

    [DllImport("ole32.dll", EntryPoint = "CoUninitialize")]
    public static extern void CoUninitialize();

    [DllImport("user32.dll", EntryPoint = "MsgWaitForMultipleObjectsEx", SetLastError = true)]
    public static extern uint MsgWaitForMultipleObjectsEx(
        uint nCount,
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] nint[]? pHandles,
        uint dwMilliseconds,
        uint dwWakeMask,
        uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "PeekMessage")]
    public static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
    public static extern nint DispatchMessage(ref MSG lpMsg);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    public static extern uint GetCurrentThreadId();

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public POINT Pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }
}
