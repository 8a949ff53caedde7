using System;
using System.Runtime.InteropServices;

// Объявления cslib, которых нет ни в одном файле: написаны по вызовам из программ 001, 002, 004, 005, 007,
// только с вызываемыми членами. Идентификаторы (IID) этих интерфейсов в исходниках отсутствуют, поэтому
// они объявлены как обычные интерфейсы и связываются только с библиотекой-заменителем (stubs/SLib).

namespace SLibDLLLib
{
    // журнал событий библиотеки (реализуют главные окна программ)
    public interface ISLIBEventLogger
    {
        void _LogNotify(UInt32 ObjectType, string ObjectName, string Event);
        void _LogError(UInt32 ObjectType, string ObjectName, string Event);
        void _LogWarning(UInt32 ObjectType, string ObjectName, string Event);
        void _LogStage(UInt32 ObjectType, string ObjectName, string Event);
        void _LogIO(UInt32 ObjectType, string ObjectName, string Event);
        void _LogCycle(UInt32 ObjectType, string ObjectName, string Event);
    }

    // получатель событий TCP-устройства (реализует ServerRMIDefs)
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

    // устройство, приводимое из ITCPDevice
    [Guid("A0499E01-F137-470D-B1C8-5160718E7DC7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IMediaDevice
    {
        void _Connect([In] uint ConnectionHandle);
        void _BlockStream([In] uint StreamHandle);
    }

    // протокол MSRV поверх потока
    public interface IMSRVProto
    {
        void _ConnectDevice(UInt32 DeviceSerial, string Password, int Timeout);
        void _SendClientType(out int Result, int ClientType, int Timeout);
        void _GetHandle(out UInt32 Handle);
        void _getClientType(out int ClientType);
    }

    // протокол RMI: вызов метода по имени с записью параметров Data длиной Size
    public interface IRMIProto
    {
        void _Call(string Name, ref byte Data, int Size);
        void _GetHandle(out UInt32 Handle);
        void _getProto(out IMSRVProto Proto);
    }

    // интерфейс RMI: порядок _CreateMethod задает номер метода
    public interface IRMIInterface
    {
        void _CreateMethod(string Name, out IRMIMethod Method);
        void _GetHandle(out UInt32 Handle);
    }
}

namespace SLIBSTRUCTDEFS
{
    // типы скалярных параметров RMI
    public enum PARAM_TYPE
    {
        RPT_BYTE = 0,
        RPT_WORD = 1,
        RPT_DWORD = 2,
        RPT_LONGLONG = 3
    }

    public enum CLIENT_TYPE
    {
        CT_UNKNOWN = 0,
        CT_CDMA = 1,
        CT_GSM = 2,
        CT_MIRAGE = 3,
        CT_SIBIRE = 4,
        CT_CONFIGURATOR = 5,
        CT_SIBIRE_CONFIGURATOR = 6,
        CT_ETHER = 7,
        CT_STM = 8,
        CT_GSM1 = 9,
        CT_GSM2 = 10,
        CT_CDMA1 = 11,
        CT_CDMA2 = 12,
        CT_USB = 13,
        CT_RMI = 14,
        CT_PG = 15
    }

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

    // номера методов интерфейса "Common", вызываемых сервером у клиента
    public enum method_p
    {
        NOTIFY_CLIENT = 4,
        USE_CONNECTION = 13,
        USED_CONNECTION_LOST = 18
    }
}
