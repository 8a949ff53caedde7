/*
 * Declares COM interfaces that are implemented natively and called through IUnknown. ICSLIB01 is
 * the entry point: it creates devices, TCP streams, routers and protocol objects and releases or
 * destroys them by UInt32 handle. Most calls also take a caller-chosen Ctx value. IRMIMethod
 * describes the parameters of a remote method. IRMIReceiver is implemented on the managed side and
 * passed in so that native code can deliver incoming calls. Because these are ComImport
 * interfaces, the order of methods must match the native vtable exactly, and a failing HRESULT is
 * thrown as an exception.
 */
using System;
using System.Runtime.InteropServices;  

namespace SLibDLLLib  
{
    // ICSLIB01
    [Guid("75746818-2646-460A-8A52-685383A47895")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface ICSLIB01
    {
        /// <summary>
        /// The logger passed here is a managed object that native code calls back through its COM
        /// interface.
        /// </summary>
        void _SetEventLogger([In, MarshalAs(UnmanagedType.Interface)] ISLIBEventLogger Logger);
        /// <summary>
        /// Params is marshalled as a UTF-16 string, and the created device comes back through the
        /// out parameter.
        /// </summary>
        void _CreateTCPDevice([In, MarshalAs(UnmanagedType.LPWStr)] string Params, [In, MarshalAs(UnmanagedType.Interface)] ITCPDeviceListener Listener, [In] UInt32 Ctx, [Out, MarshalAs(UnmanagedType.Interface)] out ITCPDevice Device);
        void _CreateTCPStream([In] UInt32 TCPHandle, [In, MarshalAs(UnmanagedType.LPWStr)] string Address, [In] int Port, [In] UInt32 Ctx, [Out, MarshalAs(UnmanagedType.Interface)] out ITCPStream Stream);
        void _BlockDevice([In] UInt32 DeviceHandle);
        void _ReleaseDevice([In] UInt32 DeviceHandle, [In] UInt32 Ctx);
        void _DestroyDevice([In] UInt32 DeviceHandle, [In] UInt32 Ctx);
        void _CreatePGMSRVRouter([In] UInt32 ServerDeviceHandle, [In] UInt32 StreamHandle, [In, MarshalAs(UnmanagedType.LPWStr)] string ServerAddress, [In] int ServerPort, [In, MarshalAs(UnmanagedType.LPWStr)] string ServerPassword, [Out, MarshalAs(UnmanagedType.Interface)] out IPGMSRVRouter Router);
        void _ReleasePGMSRVRouter([In] UInt32 RouterHandle);
        void _DestroyPGMSRVRouter([In] UInt32 RouterHandle);
        void _GetPGMSRVRouter([In] UInt32 StreamHandle, [In] UInt32 Ctx, [Out, MarshalAs(UnmanagedType.Interface)] out IPGMSRVRouter Router);
        void _GetConnectedPGMSRVRouter([In] UInt32 StreamHandle, [In] UInt32 Ctx, [Out, MarshalAs(UnmanagedType.Interface)] out IPGMSRVRouter Router);
        void _CreateMSRVProto([In] UInt32 DeviceSerial, [In, MarshalAs(UnmanagedType.LPWStr)] string Password, [In] int ProtoVersion, [In] UInt32 StreamHandle, [In] UInt32 Ctx, [Out, MarshalAs(UnmanagedType.Interface)] out IMSRVProto Proto);
        void _GetMSRVProtoSTREAM([In] UInt32 StreamHandle, [In] UInt32 Ctx, [Out, MarshalAs(UnmanagedType.Interface)] out IMSRVProto Proto);
        void _ReleaseMSRVProto([In] UInt32 ProtoHandle, [In] UInt32 Ctx);
        void _DestroyMSRVProto([In] UInt32 ProtoHandle, [In] UInt32 Ctx);        
        void _CreateRMIProto([In] UInt32 MSRVProtoHandle, [In] UInt32 InterfaceHandle, [In, MarshalAs(UnmanagedType.Interface)] IRMIReceiver Receiver, [In] UInt32 Ctx, [Out, MarshalAs(UnmanagedType.Interface)] out IRMIProto RMIProto);
        void _ReleaseRMIProto([In] UInt32 ProtoHandle, [In] UInt32 Ctx);
        void _DestroyRMIProto([In] UInt32 ProtoHandle, [In] UInt32 Ctx);
        void _GetRMIProtoSTREAM([In] UInt32 StreamHandle, [In] UInt32 Ctx, [Out, MarshalAs(UnmanagedType.Interface)] out IRMIProto RMIProto);
        void _CreateRMIInterface([In, MarshalAs(UnmanagedType.LPWStr)] string Name, [Out, MarshalAs(UnmanagedType.Interface)] out IRMIInterface RMIInterface);
        /// <summary>
        /// Chunk is a UInt32 handle to memory allocated on the native side. _SetMemory fills it
        /// later.
        /// </summary>
        void _AllocMemory([In] UInt32 Size, [Out] out UInt32 Chunk);
        /// <summary>
        /// _Data is passed by reference, so native code gets the address of that byte, usually the
        /// first element of a managed array. _Size bytes starting there are written at _Offset
        /// within the chunk.
        /// </summary>
        void _SetMemory([In] UInt32 Chunk, [In] ref Byte _Data, [In] UInt32 _Offset, [In] UInt32 _Size);        
    }
    /// <summary>
    /// The Guid is the interface ID used in QueryInterface and must match the native definition.
    /// </summary>
    [ComImport, Guid("FA048084-839C-4941-B76E-873E725079A9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRMIMethod
    {
        /// <summary>
        /// In and Out are Int32 values sent across COM, and Result is written by the native side.
        /// </summary>
        void _AddScalarParam([In] Int32 Type, [In] Int32 In, [In] Int32 Out, [Out] out Int32 Result);
        void _AddVectorParam([In] Int32 SizeIdx, [In] Int32 In, [In] Int32 Out, [Out] out Int32 Result);
        
    }

    [ComImport, Guid("74B7FBD1-8025-4799-90AE-BC40A9208556"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRMIReceiver
    {
        /// <summary>
        /// Native code calls this on the receiver given to _CreateRMIProto. Data is a reference to
        /// the first byte of a payload of Size bytes, from the sender at Address and Port.
        /// </summary>
        void _Invoke([In] UInt32 Address, [In] UInt16 Port, [In] int MethodIdx, [In] ref Byte Data, [In] int Size);
    }
}
