/*
 * Declares COM interop types for a native library: an enum of parameter type codes, and
 * IUnknown-based interfaces whose methods create, fetch, release and destroy devices, streams,
 * routers and protocol objects identified by uint handles, plus members for memory and callbacks.
 * Each method returns void, so the runtime turns a failing HRESULT from the native side into an
 * exception instead of returning it. Logger, listener and receiver arguments are managed objects
 * handed to native code, which then calls back into them.
 */
using System;
using System.Runtime.InteropServices;

namespace ActivityMonitor01
{
    #region RMI Dynamic data types (rmitypes.h)
    /// <summary>
    /// Members carry implicit values 0 through 6 in declaration order, so inserting or reordering a
    /// member shifts the value of every member after it.
    /// </summary>
    public enum RMITYPES
    {
        RMI_PARAMTYPE_BYTE,
        RMI_PARAMTYPE_WORD,
        RMI_PARAMTYPE_DWORD,
        RMI_PARAMTYPE_LONGLONG,
        RMI_PARAMTYPE_FLOAT,
        RMI_PARAMTYPE_DOUBLE,
        RMI_PARAMTYPE_PBYTE,
    }
    #endregion
}

namespace SLibDLLLib
{
    #region cslib (cslib.h)

    /// <summary>
    /// The GUID is the interface identifier requested from the native object; for an imported
    /// IUnknown-based interface the runtime calls methods by their slot order, so members must keep
    /// this order and none may be added or removed in between.
    /// </summary>
    [Guid("75746818-2646-460A-8A52-685383A47895")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface ICSLIB01
    {

        void _SetEventLogger(
                        [In, MarshalAs(UnmanagedType.Interface)] ISLIBEventLogger Logger);

        /// <summary>
        /// String arguments here are marshalled as null-terminated UTF-16, and the created object
        /// comes back only through the out parameter.
        /// </summary>
        void _CreateTCPDevice(
                [In, MarshalAs(UnmanagedType.LPWStr)] string Params,
                [In, MarshalAs(UnmanagedType.Interface)] ITCPDeviceListener Listener,
                [In] uint Ctx,
                [Out, MarshalAs(UnmanagedType.Interface)] out ITCPDevice Device);

        void _CreateTCPStream(
            [In] uint TCPHandle,
            [In, MarshalAs(UnmanagedType.LPWStr)] string Address,
            [In] int Port,
            [In] uint Ctx,
            [Out, MarshalAs(UnmanagedType.Interface)] out ITCPStream Stream);

        void _ReleaseDevice(
            [In] uint DeviceHandle,
            [In] uint Ctx);

        void _DestroyDevice(
            [In] uint DeviceHandle,
            [In] uint Ctx);

        void _ReleasePGMSRVRouter(
                [In] uint RouterHandle);

        void _DestroyPGMSRVRouter(
                    [In] uint RouterHandle);

        void _GetConnectedPGMSRVRouter(
                    [In] uint StreamHandle,
                    [In] uint Ctx,
                    [Out, MarshalAs(UnmanagedType.Interface)] out IPGMSRVRouter Router);

        void _CreateMSRVProto(
            [In] uint DeviceSerial,
            [In, MarshalAs(UnmanagedType.LPWStr)] string Password,
            [In] int ProtoVersion,
            [In] uint StreamHandle,
            [In] uint Ctx,
            [Out, MarshalAs(UnmanagedType.Interface)] out IMSRVProto Proto);

        void _GetMSRVProtoSTREAM(
                [In] uint StreamHandle,
                [In] uint Ctx,
                [Out, MarshalAs(UnmanagedType.Interface)] out IMSRVProto Proto);

        void _ReleaseMSRVProto(
            [In] uint ProtoHandle,
            [In] uint Ctx);

        void _DestroyMSRVProto(
            [In] uint ProtoHandle,
            [In] uint Ctx);

        void _CreateRMIProto(
            [In] uint MSRVProtoHandle,
            [In] uint InterfaceHandle,
            [In, MarshalAs(UnmanagedType.Interface)] IRMIReceiver Receiver,
            [In] uint Ctx,
            [Out, MarshalAs(UnmanagedType.Interface)] out IRMIProto RMIProto);

        void _ReleaseRMIProto(
                [In] uint ProtoHandle,
                [In] uint Ctx);

        void _DestroyRMIProto(
                [In] uint ProtoHandle,
                [In] uint Ctx);

        void _GetRMIProtoSTREAM(
                [In] uint StreamHandle,
                [In] uint Ctx,
                [Out, MarshalAs(UnmanagedType.Interface)] out IRMIProto RMIProto);

        void _CreateRMIInterface(
            [In, MarshalAs(UnmanagedType.LPWStr)] string Name,
            [Out, MarshalAs(UnmanagedType.Interface)] out IRMIInterface RMIInterface);

        void _AllocMemory(
            [In] [MarshalAs(UnmanagedType.U4)] uint Size,
            out uint Chunk);

        /// <summary>
        /// Declared as ref Byte, this passes the address of a single byte, so a caller copying a
        /// buffer passes a reference to its first element and the native side sees only that
        /// address plus the separate uint arguments.
        /// </summary>
        void _SetMemory(
            [In] [MarshalAs(UnmanagedType.U4)] uint Chunk,
            [In] ref Byte _Data,
            [In] [MarshalAs(UnmanagedType.U4)] uint _Offset,
            [In] [MarshalAs(UnmanagedType.U4)] uint _Size);
    }
    [Guid("A0499E01-F137-470D-B1C8-5160718E7DC7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IMediaDevice
    {
        void _Connect(
            [In] uint ConnectionHandle);
    }

    [Guid("FA048084-839C-4941-B76E-873E725079A9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IRMIMethod
    {
        void _AddScalarParam(
            [In] int Type, [In] int In, [In] int Out, out int Result);
        void _AddVectorParam(
            [In] int SizeIdx, [In] int In, [In] int Out, out int Result);
    }

    [Guid("74B7FBD1-8025-4799-90AE-BC40A9208556")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IRMIReceiver
    {
        /// <summary>
        /// Native code calls this on the managed receiver; Data is a reference to the first of Size
        /// bytes, so reading beyond it needs pointer access or marshalling rather than the ref
        /// alone.
        /// </summary>
        void _Invoke(
            [In] uint Address,
            [In] ushort Port,
            [In] int MethodIdx,
            [In] ref Byte Data,
            [In] int Size);
    }
    #endregion
}
