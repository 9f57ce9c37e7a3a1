using System;

using System.Linq.Expressions;

using System.Runtime.InteropServices;

using System.Windows.Interop;
using System.Windows;

namespace WMFSDKWrapper
{
    /// <summary>
    /// With a ComImport IUnknown interface, methods bind by vtable slot, so the declaration order
    /// must match the native interface.
    /// </summary>
    [ComImport, Guid("96406BD9-2B2B-11d3-B36B-00C04F6108FF")
    ,InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] public interface IWMMetadataEditor
    {
        uint Open([In, MarshalAs(UnmanagedType.LPWStr)]string pwszFilename);
        uint Close();

        uint Flush();
    }
    public enum WMT_CODEC_INFO_TYPE
    {
        WMT_CODECINFO_AUDIO = 0,
        WMT_CODECINFO_VIDEO = 0x1,
        WMT_CODECINFO_UNKNOWN = 0xffffff,
    }
}
