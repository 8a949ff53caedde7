using System;
using System.Runtime.InteropServices;

// cslib declarations with only the members the programs call. Interfaces whose IID is not known
// are declared as plain interfaces.

namespace SLibDLLLib
{
    // library event log (the programs' main windows implement it)
    public interface ISLIBEventLogger
    {
        void _LogNotify(UInt32 ObjectType, string ObjectName, string Event);
        void _LogError(UInt32 ObjectType, string ObjectName, string Event);
        void _LogWarning(UInt32 ObjectType, string ObjectName, string Event);
        void _LogStage(UInt32 ObjectType, string ObjectName, string Event);
        void _LogIO(UInt32 ObjectType, string ObjectName, string Event);
        void _LogCycle(UInt32 ObjectType, string ObjectName, string Event);
    }

    // TCP device event receiver (ServerRMIDefs implements it)
    public interface ITCPDeviceListener
    {
        void _IncomingConnection(ITCPDevice Device, ITCPStream Stream);
        void _ConnectionLost(ITCPDevice Device, ITCPStream Stream);
    }

    public interface ITCPDevice
    {
        void _GetHandle(out UInt32 Handle);
    }

    public interface ITCPStream
    {
        void _GetHandle(out UInt32 Handle);
    }

    public interface IPGMSRVRouter
    {
        void _GetHandle(out UInt32 Handle);
    }

    // device, cast from ITCPDevice
    [Guid("A0499E01-F137-470D-B1C8-5160718E7DC7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IMediaDevice
    {
        void _Connect([In] uint ConnectionHandle);
    }

    // MSRV protocol over a stream
    public interface IMSRVProto
    {
        void _ConnectDevice(UInt32 DeviceSerial, string Password, int Timeout);
        void _SendClientType(out int Result, int ClientType, int Timeout);
        void _GetHandle(out UInt32 Handle);
        void _getClientType(out int ClientType);
    }

    // RMI protocol: calls a method by name with the parameter record Data of length Size
    public interface IRMIProto
    {
        void _Call(string Name, ref byte Data, int Size);
        void _GetHandle(out UInt32 Handle);
        void _getProto(out IMSRVProto Proto);
    }

    // RMI interface: the order of _CreateMethod sets the method number
    public interface IRMIInterface
    {
        void _CreateMethod(string Name, out IRMIMethod Method);
        void _GetHandle(out UInt32 Handle);
    }
}

namespace SLIBSTRUCTDEFS
{
    public enum DEVICE_TYPE
    {
        DT_NOT_DEFINED = 0,
        DT_RS232 = 1,
        DT_TCP = 2,
        DT_MODEM = 3,
        DT_USB = 4
    }

    public enum CONNECTION_TYPE
    {
        CONNECTION_UNDEFINED = 0,
        CONNECTION_DEVICE = 1,
        CONNECTION_CLIENT = 2
    }

    public enum CHANNEL_TYPE
    {
        SCT_UNDEFINED = 0,
        SCT_GSM_SMS = 1,
        SCT_GSM_DATA = 2,
        SCT_MI = 3,
        SCT_ETHERNET = 4,
        SCT_STM = 5,
        SCT_GSM_VOICE = 6,
        LCFG_CHANNEL = 7
    }

    public enum MSRV_ERROR
    {
        MSRV_ERROR_OK = 0,
        MSRV_UNKNOWN_ERROR = 1,
        MSRV_ERROR_ACCESS_DENIED = 2
    }

    public enum RMI_ERROR
    {
        RMI_DEVICE_NOT_FOUND = 3,
        RMI_DEVICE_ALREADY_EXISTS = 4,
        RMI_DEVICE_ALREADY_STARTED = 5,
        RMI_DEVICE_STILL_STARTED = 6,
        RMI_DEVICE_ALREADY_STOPPED = 7,
        RMI_ERROR_CANNOT_INTERPRET_XML = 8
    }
}
