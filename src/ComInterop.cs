/*
 * Declares the shell's band interfaces and records in managed form, so a host and a band can talk
 * through them. The host sites the band through IObjectWithSite and asks GetBandInfo to fill a
 * DESKBANDINFO for the bits set in its dwMask. It then moves keyboard focus and keys through
 * IInputObject. The band reports focus changes back through IInputObjectSite and reaches the
 * browser through the site's IServiceProvider.QueryService.
 */
using System;
using System.Runtime.InteropServices;

namespace IEVHBAR
{
    // The shell's band object interfaces, with the Windows SDK's IIDs and layouts. COM interop does
    // not inherit vtables, so a derived interface repeats its bases' members first.

    #region Structures

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Field order and widths follow the Win32 message record; hwnd, wParam and lParam are IntPtr,
    /// so the layout holds in both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public POINT pt;
    }

    /// <summary>
    /// Single bits that a caller ORs into dwMask to name the DESKBANDINFO fields it wants.
    /// GetBandInfo fills only those fields, so any field left out keeps the value the caller put
    /// there.
    /// </summary>
    [Flags]
    public enum DBIM : uint
    {
        MINSIZE = 0x0001,
        MAXSIZE = 0x0002,
        INTEGRAL = 0x0004,
        ACTUAL = 0x0008,
        TITLE = 0x0010,
        MODEFLAGS = 0x0020
    }

    [Flags]
    public enum DBIMF : uint
    {
        VARIABLEHEIGHT = 0x0008
    }

    /// <summary>
    /// With CharSet.Unicode, wszTitle marshals as an inline buffer of 256 UTF-16 characters, as in
    /// the native record; a longer title is cut to 255 characters plus the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DESKBANDINFO
    {
        public DBIM dwMask;
        public POINT ptMinSize;
        public POINT ptMaxSize;
        public POINT ptIntegral;
        public POINT ptActual;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string wszTitle;
        public DBIMF dwModeFlags;
        public uint crBkgnd;
    }

    #endregion

    #region Interfaces

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
    public interface IObjectWithSite
    {
        void SetSite([In, MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
        /// <summary>
        /// riid names the interface of the site wanted, and the result comes back as a bare
        /// IUnknown for the caller to cast.
        /// </summary>
        void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000114-0000-0000-C000-000000000046")]
    public interface IOleWindow
    {
        void GetWindow(out IntPtr phwnd);
        void ContextSensitiveHelp([In] bool fEnterMode);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("012DD920-7B26-11D0-8CA9-00A0C92DBFE8")]
    public interface IDockingWindow
    {
        void GetWindow(out IntPtr phwnd);
        void ContextSensitiveHelp([In] bool fEnterMode);
        void ShowDW([In] bool fShow);
        void CloseDW([In] uint dwReserved);
        /// <summary>
        /// prcBorder stays an IntPtr, so the border rectangle is passed as a raw pointer and is not
        /// marshalled.
        /// </summary>
        void ResizeBorderDW(IntPtr prcBorder, [In, MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite, bool fReserved);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("EB0FE172-1A3A-11D0-89B3-00A0C90A90AC")]
    public interface IDeskBand
    {
        void GetWindow(out IntPtr phwnd);
        void ContextSensitiveHelp([In] bool fEnterMode);
        void ShowDW([In] bool fShow);
        void CloseDW([In] uint dwReserved);
        void ResizeBorderDW(IntPtr prcBorder, [In, MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite, bool fReserved);
        void GetBandInfo(uint dwBandID, uint dwViewMode, ref DESKBANDINFO pdbi);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("68284FAA-6A48-11D0-8C78-00C04FD918B4")]
    public interface IInputObject
    {
        void UIActivateIO(int fActivate, ref MSG msg);
        /// <summary>
        /// PreserveSig hands back the raw HRESULT instead of throwing, because S_FALSE (1) is a
        /// normal answer: 0 means focused or handled, and 1 means not focused or left to the host.
        /// </summary>
        [PreserveSig]
        int HasFocusIO();
        [PreserveSig]
        int TranslateAcceleratorIO(ref MSG msg);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("F1DB8392-7331-11D0-8C99-00A0C92DBFE8")]
    public interface IInputObjectSite
    {
        void OnFocusChangeIS([MarshalAs(UnmanagedType.IUnknown)] object punkObj, int fSetFocus);
    }

    /// <summary>
    /// The COM service provider a site answers to, not System.IServiceProvider.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    public interface IServiceProvider
    {
        /// <summary>
        /// guidService names the service and riid the interface wanted from it; the object comes
        /// back as an IUnknown.
        /// </summary>
        void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    }

    #endregion
}
