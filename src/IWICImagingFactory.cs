/*
 * Declares the Windows Imaging Component factory COM interface so managed code can request
 * component info by CLSID.
 */
using System;
using System.Runtime.InteropServices;

namespace AlsaVik
{
    [ComImport]
    [Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWICImagingFactory
    {
        /// <summary>
        /// Member order must match the COM vtable, since calls bind by slot position rather than by
        /// name.
        /// </summary>
        [PreserveSig]
        int CreateDecoderFromFilename();
        [PreserveSig]
        int CreateDecoderFromStream();
        [PreserveSig]
        int CreateDecoderFromFileHandle();
        /// <summary>
        /// Returns the HRESULT instead of throwing; on success the caller owns ppIInfo and must
        /// release it.
        /// </summary>
        [PreserveSig]
        int CreateComponentInfo([In] ref Guid clsidComponent, out IntPtr ppIInfo);
    }
}
