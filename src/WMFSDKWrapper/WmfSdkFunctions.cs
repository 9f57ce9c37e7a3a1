using System;
using System.Runtime.InteropServices;

namespace WMFSDKWrapper
{
    public enum WMT_ATTR_DATATYPE
    {
        WMT_TYPE_DWORD = 0,
        WMT_TYPE_STRING = 1,
        WMT_TYPE_BINARY = 2,
        WMT_TYPE_BOOL = 3,
        WMT_TYPE_QWORD = 4,
        WMT_TYPE_WORD = 5,
        WMT_TYPE_GUID = 6,
    }

    /// <summary>
    /// The header of an ASF file. Methods bind by vtable slot, so the ones before
    /// GetAttributeByName are declared in the SDK's order; the later ones are not used.
    /// </summary>
    [ComImport, Guid("15CC68E3-27CC-4ecd-B222-3F5D02D80BD5")
    ,InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] public interface IWMHeaderInfo3
    {
        uint GetAttributeCount(ushort wStreamNum, out ushort pcAttributes);
        uint GetAttributeByIndex(ushort wIndex, ref ushort pwStreamNum, [Out, MarshalAs(UnmanagedType.LPWStr)] string pwszName, ref ushort pcchNameLen,
            out WMT_ATTR_DATATYPE pType, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pValue, ref ushort pcbLength);
        uint GetAttributeByName(ref ushort pwStreamNum, [In, MarshalAs(UnmanagedType.LPWStr)] string pszName,
            out WMT_ATTR_DATATYPE pType, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pValue, ref ushort pcbLength);
    }

    public static class WMFSDKFunctions
    {
        [DllImport("WMVCore.dll", EntryPoint = "WMCreateEditor", ExactSpelling = true)]
        public static extern uint WMCreateEditor([Out, MarshalAs(UnmanagedType.Interface)] out IWMMetadataEditor ppEditor);
    }
}
