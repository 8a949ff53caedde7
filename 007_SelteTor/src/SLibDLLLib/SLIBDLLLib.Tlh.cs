/*
 * Declares the managed interop view of a native COM library. ICSLIB01 creates, looks up, releases
 * and destroys TCP devices, streams, server routers and protocol objects, which are mostly
 * identified by uint handles and a caller-supplied Ctx value. It also allocates and fills native
 * memory chunks. IRMIMethod adds parameters to a remote method, and IRMIReceiver is a callback
 * that native code invokes.
 */
#pragma warning disable 108
#pragma warning disable 114

namespace SLibDLLLib {
    using System;
    using System.Runtime.InteropServices;
    
    
    #pragma warning disable 1591
    
    /// <summary>
    /// These interfaces derive from IUnknown, so each call goes through a vtable slot and the
    /// method order must match the native interface exactly. Reordering, inserting or removing a
    /// method sends calls to the wrong native function. A failing HRESULT from these void methods
    /// is raised as an exception, and the real results come back through the out parameters.
    /// </summary>
    [Guid("FA048084-839C-4941-B76E-873E725079A9")]
    [ComImport()]
    [TypeLibType(4160)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRMIMethod
    {
        
        /// <summary>
        /// In and Out are marshalled as 32-bit integers, not as booleans.
        /// </summary>
        void _AddScalarParam([In()] int Type, [In()] [MarshalAs(UnmanagedType.I4)] int In, [In()] [MarshalAs(UnmanagedType.I4)] int Out, out int Result);
        
        void _AddVectorParam([In()] int SizeIdx, [In()] [MarshalAs(UnmanagedType.I4)] int In, [In()] [MarshalAs(UnmanagedType.I4)] int Out, out int Result);
    }
    
    [Guid("75746818-2646-460A-8A52-685383A47895")]
    [ComImport()]
    [TypeLibType(4160)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICSLIB01
    {
        
        void _SetEventLogger([In()] [MarshalAs(UnmanagedType.Interface)] ISLIBEventLogger Logger);
        
        void _CreateTCPDevice([In()] [MarshalAs(UnmanagedType.LPWStr)] string Params, [In()] [MarshalAs(UnmanagedType.Interface)] ITCPDeviceListener Listener, [In()] uint Ctx, [MarshalAs(UnmanagedType.Interface)] out ITCPDevice Device);
        
        void _CreateTCPStream([In()] uint TCPHandle, [In()] [MarshalAs(UnmanagedType.LPWStr)] string Address, [In()] int Port, [In()] uint Ctx, [MarshalAs(UnmanagedType.Interface)] out ITCPStream Stream);
        
        void _ReleaseDevice([In()] uint DeviceHandle, [In()] uint Ctx);
        
        void _DestroyDevice([In()] uint DeviceHandle, [In()] uint Ctx);
        
        void _CreatePGMSRVRouter([In()] uint ServerDeviceHandle, [In()] uint StreamHandle, [In()] [MarshalAs(UnmanagedType.LPWStr)] string ServerAddress, [In()] int ServerPort, [In()] [MarshalAs(UnmanagedType.LPWStr)] string ServerPassword, [MarshalAs(UnmanagedType.Interface)] out IPGMSRVRouter Router);
        
        void _ReleasePGMSRVRouter([In()] uint RouterHandle);
        
        void _DestroyPGMSRVRouter([In()] uint RouterHandle);
        
        void _GetPGMSRVRouter([In()] uint StreamHandle, [In()] uint Ctx, [MarshalAs(UnmanagedType.Interface)] out IPGMSRVRouter Router);
        
        void _GetConnectedPGMSRVRouter([In()] uint StreamHandle, [In()] uint Ctx, [MarshalAs(UnmanagedType.Interface)] out IPGMSRVRouter Router);
        
        void _CreateMSRVProto([In()] uint DeviceSerial, [In()] [MarshalAs(UnmanagedType.LPWStr)] string Password, [In()] int ProtoVersion, [In()] uint StreamHandle, [In()] uint Ctx, [MarshalAs(UnmanagedType.Interface)] out IMSRVProto Proto);
        
        void _GetMSRVProtoSTREAM([In()] uint StreamHandle, [In()] uint Ctx, [MarshalAs(UnmanagedType.Interface)] out IMSRVProto Proto);
        
        void _ReleaseMSRVProto([In()] uint ProtoHandle, [In()] uint Ctx);
        
        void _DestroyMSRVProto([In()] uint ProtoHandle, [In()] uint Ctx);
        
        void _CreateRMIProto([In()] uint MSRVProtoHandle, [In()] uint InterfaceHandle, [In()] [MarshalAs(UnmanagedType.Interface)] IRMIReceiver Receiver, [In()] uint Ctx, [MarshalAs(UnmanagedType.Interface)] out IRMIProto RMIProto);
        
        void _ReleaseRMIProto([In()] uint ProtoHandle, [In()] uint Ctx);
        
        void _DestroyRMIProto([In()] uint ProtoHandle, [In()] uint Ctx);
        
        void _GetRMIProtoSTREAM([In()] uint StreamHandle, [In()] uint Ctx, [MarshalAs(UnmanagedType.Interface)] out IRMIProto RMIProto);
        
        void _CreateRMIInterface([In()] [MarshalAs(UnmanagedType.LPWStr)] string Name, [MarshalAs(UnmanagedType.Interface)] out IRMIInterface RMIInterface);
        
        void _AllocMemory([In()] uint Size, [MarshalAs(UnmanagedType.U4)] out uint Chunk);
        
        /// <summary>
        /// _Data is passed by reference, so native code receives the address of that byte. Passing
        /// the first element of a byte array this way hands over a pointer to the array's
        /// contiguous contents.
        /// </summary>
        void _SetMemory([In()] uint Chunk, [In()] ref System.Byte _Data, [In()] [MarshalAs(UnmanagedType.U4)] uint _Offset, [In()] [MarshalAs(UnmanagedType.U4)] uint _Size);
    }
    
    [Guid("74B7FBD1-8025-4799-90AE-BC40A9208556")]
    [ComImport()]
    [TypeLibType(4160)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRMIReceiver
    {
        
        /// <summary>
        /// Data refers to the first byte of a block that is Size bytes long. Reading beyond that
        /// first byte needs pointer or Marshal access.
        /// </summary>
        void _Invoke([In()] [MarshalAs(UnmanagedType.U4)] uint Address, [In()] [MarshalAs(UnmanagedType.U2)] ushort Port, [In()] int MethodIdx, [In()] ref System.Byte Data, [In()] int Size);
    }
    
    #pragma warning restore 1591
}

namespace ActivityMonitor01 {
    
    /// <summary>
    /// The values are implicit and count up from 0, so BYTE is 0, DOUBLE is 5 and PBYTE is 6.
    /// Inserting a member shifts the value of every member after it.
    /// </summary>
    public enum RMITYPES
    {
        
        RMI_PARAMTYPE_BYTE = 0,
        
        RMI_PARAMTYPE_WORD,
        
        RMI_PARAMTYPE_DWORD,
        
        RMI_PARAMTYPE_LONGLONG,
        
        RMI_PARAMTYPE_FLOAT,
        
        RMI_PARAMTYPE_DOUBLE,
        
        RMI_PARAMTYPE_PBYTE,
    }
}
