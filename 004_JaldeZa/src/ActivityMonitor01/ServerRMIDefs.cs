/*
 * Acts as the client side of a remote management link to a server, built on the SLib COM library.
 * Init creates the library on an MTA thread, opens a TCP device and declares every remote method
 * with its parameter list. ConnectServer must run next: it opens the stream, does the MSRV
 * handshake and binds an RMI protocol to that interface. Each public wrapper then packs its
 * arguments into a flat byte buffer laid out in the declared parameter order, calls
 * ServerRMI._Call, and reads the outputs back from the same buffer. Calls from the server arrive
 * in _Invoke and are passed to the delegates, and connection-loss callbacks free protocol objects
 * and can restart the program.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using System.Xml;

using System.Threading;

using SLIBSTRUCTDEFS;

using System.Diagnostics;

using SLibDLLLib;

namespace ActivityMonitor01
{
    /// <summary>
    /// Implements both SLib callback interfaces. Init, InitPGRouter and ConnectServer pass this
    /// instance to SLib, so _IncomingConnection, _ConnectionLost and _Invoke are called back by the
    /// library on whatever thread it uses. The nested classes hold the parsed XML that EnumDevices
    /// and EnumConnections return.
    /// </summary>
    public class ServerRMIDefs : ITCPDeviceListener, IRMIReceiver
    {
        /// <summary>
        /// Library entry point, created only inside Init. Every helper that allocates native memory
        /// and every device or protocol call goes through it, so nothing else in the class works
        /// until Init has succeeded.
        /// </summary>
        public ICSLIB01 SLib;

        /// <summary>
        /// TCP device named "Server", created in Init and connected in ConnectServer.
        /// _ConnectionLost compares the failing device against it and always blocks the lost stream
        /// on it, and Dispose releases it.
        /// </summary>
        ITCPDevice Server;
        /// <summary>
        /// TCP device listening on the port passed to InitPGRouter. It stays null until
        /// InitPGRouter runs, and connections accepted on it get a PG router in
        /// _IncomingConnection.
        /// </summary>
        ITCPDevice PGClient;

        /// <summary>
        /// Stream to the server address, opened in ConnectServer; its handle is what the MSRV
        /// protocol is created over.
        /// </summary>
        ITCPStream ServerStream;

        IMSRVProto ServerMSRV;
        /// <summary>
        /// RMI protocol that every wrapper sends its _Call through. It is null until ConnectServer
        /// completes, so a wrapper called earlier throws inside its try block and returns the
        /// unknown-error code.
        /// </summary>
        IRMIProto ServerRMI;
        /// <summary>
        /// Description of the remote "Common" interface filled in by Init. Its handle is bound into
        /// ServerRMI, so the parameter lists declared there fix the buffer layout each wrapper must
        /// build.
        /// </summary>
        IRMIInterface ServerInterface;

        /// <summary>
        /// Saved by ConnectServer and reused in _IncomingConnection as the server port that each
        /// new PG router forwards to.
        /// </summary>
        public int ServerPort;

        /// <summary>
        /// Filled by GetVersion from the three WORD outputs of the GetVersion call, in major,
        /// minor, build order.
        /// </summary>
        public UInt16 Version_Major;
        public UInt16 Version_Minor;
        public UInt16 Version_Build;

        public delegate void _OnNotification(string Notification);
        /// <summary>
        /// Return value decides the DWORD that _Invoke writes back at byte 28 of the USE_CONNECTION
        /// buffer: true becomes 1, false becomes 0.
        /// </summary>
        public delegate bool _OnUseConnection(UInt32 ModuleCookie,UInt32 ConnectionId,UInt32 Serial,string Version,UInt32 BaseVersion,bool New,int ConnectionType);
        public delegate void _OnUsedConnectionLost(UInt32 ModuleCookie,UInt32 ConnectionId);

        /// <summary>
        /// Callbacks run from _Invoke on the library's callback thread; a null delegate means the
        /// matching call is ignored and its output field is left as it arrived.
        /// </summary>
        public _OnNotification OnNotification;
        public _OnUseConnection OnUseConnection;
        public _OnUsedConnectionLost OnUsedConnectionLost;

        public JaldeZa.MainWindow Main;

        /// <summary>
        /// Set in _ConnectionLost to record which kind of stream went away.
        /// </summary>
        public bool ServerLost;
        public bool RMILost;
        public bool PGLost;

        /// <summary>
        /// PutByte and every Put/Get helper below share one pattern: write or read one value at
        /// Offs and return the offset just past it, so a caller chains them to walk a buffer field
        /// by field. None of them checks bounds, so an offset past the buffer throws.
        /// </summary>
        public int PutByte(ref byte[] OutStruct, int Offs, byte Value)
        {
            OutStruct[Offs] = Value;
            return Offs + 1;
        }

        public int GetByte(ref byte[] InStruct, int Offs, ref byte Value)
        {
            Value = InStruct[Offs];
            return Offs + 1;
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, so WORD, DWORD, LONGLONG, FLOAT and DOUBLE
        /// fields go out in host order, matching whatever order the native side reads.
        /// </summary>
        public int PutWORD(ref byte[] OutStruct, int Offs, UInt16 Value)
        {
            Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 2);
            return Offs + 2;
        }

        public int GetWORD(ref byte[] InStruct, int Offs, ref UInt16 Value)
        {
            Value = BitConverter.ToUInt16(InStruct, Offs);
            return Offs + 2;
        }

        public int PutDWORD(ref byte[] OutStruct, int Offs, UInt32 Value)
        {
            Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 4);
            return Offs + 4;
        }

        public int GetDWORD(ref byte[] InStruct, int Offs, ref UInt32 Value)
        {
            Value = BitConverter.ToUInt32(InStruct, Offs);
            return Offs + 4;
        }

        /// <summary>
        /// Eight-byte counterpart used for the time fields of GetConnectionStats. Since the buffer
        /// layouts are packed, 8-byte fields sit at whatever offset the previous field ends at.
        /// </summary>
        public int PutLONGLONG(ref byte[] OutStruct, int Offs, UInt64 Value)
        {
            Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 8);
            return Offs + 8;
        }

        public int GetLONGLONG(ref byte[] InStruct, int Offs, ref UInt64 Value)
        {
            Value = BitConverter.ToUInt64(InStruct, Offs);
            return Offs + 8;
        }

        public int PutFLOAT(ref byte[] OutStruct, int Offs, float Value)
        {
            Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 4);
            return Offs + 4;
        }

        public int GetFLOAT(ref byte[] InStruct, int Offs, ref float Value)
        {
            Value = BitConverter.ToSingle(InStruct, Offs);
            return Offs + 4;
        }

        public int PutDOUBLE(ref byte[] OutStruct, int Offs, double Value)
        {
            Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 8);
            return Offs + 8;
        }

        public int GetDouble(ref byte[] InStruct, int Offs, ref double Value)
        {
            Value = BitConverter.ToDouble(InStruct, Offs);
            return Offs + 8;
        }

        /// <summary>
        /// A vector parameter takes two buffer slots: a DWORD length at SizeOffs and a 4-byte
        /// native pointer at Offs. The bytes are copied into memory allocated by SLib, not left in
        /// the managed array, because the buffer holds only the address. Callers pass Offs =
        /// SizeOffs + 4, and the return value Offs + 4 skips both slots. Example: size at 10 and
        /// pointer at 14 return 18.
        /// </summary>
        public int PutVector(ref byte[] OutStruct, int Offs, int SizeOffs, byte[] Vector)
        {
            UInt32 Size = (UInt32)Vector.Length;

            PutDWORD(ref OutStruct, SizeOffs, Size);

            UInt32 Ptr;
            // The block is allocated even for an empty vector, so the pointer slot always holds an
            // SLib address and never 0.
            SLib._AllocMemory((UInt32)Vector.Length, out Ptr);

            // Skipping the copy for length 0 is needed because Vector[0] on an empty array would
            // throw.
            if (Vector.Length > 0)
                SLib._SetMemory(Ptr, ref Vector[0], 0, (UInt32)Vector.Length);

            // The address is written as a 4-byte value, so every layout here assumes pointers fit
            // in a DWORD.
            PutDWORD(ref OutStruct, Offs, (UInt32)Ptr);

            return Offs + 4;
        }

        /// <summary>
        /// Reverse of PutVector: reads the length at SizeOffs and the address at Offs, then copies
        /// that many bytes out of native memory into a new array. The address must be valid for
        /// Size bytes; a wrong size reads past the block.
        /// </summary>
        public int GetVector(ref byte[] InStruct, int Offs, int SizeOffs, ref byte[] Vector)
        {
            UInt32 Size = 0;
            GetDWORD(ref InStruct, SizeOffs, ref Size);

            UInt32 Ptr = 0;
            GetDWORD(ref InStruct, Offs, ref Ptr);

            Vector = new byte[Size];

            System.Runtime.InteropServices.Marshal.Copy((IntPtr)Ptr, Vector, 0, (int)Size);

            return Offs + 4;
        }

        /// <summary>
        /// Sends a string as UTF-16 with a two-byte zero terminator in SLib memory; the size slot
        /// counts the terminator. Example: "ab" encodes to 4 bytes, so Size is 6 and the block
        /// holds 61 00 62 00 00 00.
        /// </summary>
        public int PutString(ref byte[] OutStruct, int Offs, int SizeOffs, string Str)
        {
            byte[] Vector = System.Text.Encoding.Unicode.GetBytes(Str);

            UInt32 Size = (UInt32)Vector.Length + 2;

            PutDWORD(ref OutStruct, SizeOffs, Size);

            UInt32 Ptr;
            // Two extra bytes are allocated beyond the text so the terminator written below fits.
            SLib._AllocMemory((UInt32)Vector.Length + 2, out Ptr);

            if (Vector.Length > 0)
                SLib._SetMemory(Ptr, ref Vector[0], 0, (UInt32)Vector.Length);

            byte[] NullChars = new byte[2];
            NullChars[0] = 0;
            NullChars[1] = 0;

            // The terminator goes right after the text bytes, at offset Vector.Length inside the
            // block; for an empty string it is the whole 2-byte block.
            SLib._SetMemory(Ptr, ref NullChars[0], (UInt32)Vector.Length, 2);

            PutDWORD(ref OutStruct, Offs, (UInt32)Ptr);

            return Offs + 4;
        }

        /// <summary>
        /// Reads a UTF-16 string of Size bytes from the address at Offs. Size is taken as sent,
        /// terminator included, so the result usually ends in a '\0' character; GetDeviceList and
        /// GetPostgre strip that last character. An odd Size leaves a trailing partial char that
        /// the decoder replaces.
        /// </summary>
        public int GetString(ref byte[] InStruct, int Offs, int SizeOffs, ref string Str)
        {
            UInt32 Size = 0;

            GetDWORD(ref InStruct, SizeOffs, ref Size);

            UInt32 Ptr = 0;
            GetDWORD(ref InStruct, Offs, ref Ptr);

            byte[] Vector = new byte[Size];

            System.Runtime.InteropServices.Marshal.Copy((IntPtr)Ptr, Vector, 0, (int)Size);

            // Decodes the full Size bytes, so with a terminator counted in Size the string is one
            // character longer than the text.
            Str = System.Text.Encoding.Unicode.GetString(Vector, 0, (int)Size);
            
            return Offs + 4;
        }

        /// <summary>
        /// Single-byte variant for strings the server sends in the Windows-1251 code page, where
        /// each byte becomes one character; any terminator byte counted in Size stays in the
        /// result.
        /// </summary>
        public int GetAString(ref byte[] InStruct, int Offs, int SizeOffs, ref string Str)
        {
            UInt32 Size = 0;
            GetDWORD(ref InStruct, SizeOffs, ref Size);

            UInt32 Ptr = 0;
            GetDWORD(ref InStruct, Offs, ref Ptr);

            byte[] Vector = new byte[Size];

            try
            {
                // If the copy fails the exception is swallowed and Vector stays all zeros, so the
                // decode below yields Size '\0' characters rather than failing.
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)Ptr, Vector, 0, (int)Size);
            }
            catch (Exception) { }

            try
            {
                // If the code page cannot be loaded or decoding fails, Str keeps whatever value
                // the caller passed in.
                Str = System.Text.Encoding.GetEncoding(1251).GetString(Vector, 0, (int)Size);
            }
            catch (Exception) { }

            return Offs + 4;
        }

        /// <summary>
        /// Must run before InitPGRouter and ConnectServer, since both use SLib and ConnectServer
        /// also needs Server and ServerInterface. Each of the three stages has its own try block,
        /// shows its own error box and returns false, so a false result can leave SLib created but
        /// no device or interface.
        /// </summary>
        public bool Init(ISLIBEventLogger Logger)
        {
            try
            {
                Exception InitError = null;
                // The COM object is created on a fresh thread set to MTA, so it lands in the
                // multithreaded apartment even when Init is called from an STA UI thread. An
                // exception inside the thread is stored in InitError rather than thrown, since an
                // unhandled exception on a worker thread would end the process.
                Thread InitThread = new Thread(() =>
                {
                    try
                    {
                        SLib = new CSLIB01();
                    }
                    catch (Exception ex)
                    {
                        InitError = ex;
                    }
                });

                InitThread.SetApartmentState(ApartmentState.MTA);
                InitThread.Start();
                // Join blocks until construction finishes, so SLib is set, or InitError holds the
                // failure, before the next line reads it.
                InitThread.Join();
                // Rethrowing on the calling thread sends a construction failure into the catch
                // below, which reports it and returns false.
                if (InitError != null)
                    throw InitError;
            }

            catch (Exception)
            {
                MessageBox.Show("Не удалось инициализировать SLIB");
                return false;
            }

            try
            {
                // The logger is handed to the library before any device is created, so device
                // creation can already be logged.
                SLib._SetEventLogger(Logger);

                // This instance is registered as the listener, so the device's incoming-connection
                // and connection-lost events arrive in _IncomingConnection and _ConnectionLost.
                SLib._CreateTCPDevice("<config><name>Server</name></config>", this, 0, out Server);

            }
            catch (Exception)
            {
                MessageBox.Show("Не удалось инициализировать сетевое подключение");
                return false;
            }

            try
            {
                int ParamIdx;

                // The methods declared below define, in order, each parameter's type and
                // direction. The wrappers fill the parameters declared with flags 1,0 before _Call
                // and read those declared 0,1 afterwards, and their hand-coded offsets only work
                // while these lists stay unchanged.
                SLib._CreateRMIInterface("Common", out ServerInterface);

                IRMIMethod IRM;

                // Three WORD outputs, 6 bytes in all; GetVersion reads them as major, minor,
                // build.
                ServerInterface._CreateMethod("GetVersion", out IRM);
                IRM._AddScalarParam((int)PARAM_TYPE.RPT_WORD, 0, 1, out ParamIdx);
                IRM._AddScalarParam((int)PARAM_TYPE.RPT_WORD, 0, 1, out ParamIdx);
                IRM._AddScalarParam((int)PARAM_TYPE.RPT_WORD, 0, 1, out ParamIdx);

                IRMIMethod IRM_;

                // Four WORDs, then a DWORD and a vector whose first argument 4 points at that
                // DWORD as its length, then the same pair again with 6. Byte layout: WORDs at 0 to
                // 7, size and pointer at 8 and 12, size and pointer at 16 and 20, 24 bytes in all,
                // matching Authorize.
                ServerInterface._CreateMethod("Authorize", out IRM_);
                IRM_._AddScalarParam((int)PARAM_TYPE.RPT_WORD, 1, 0, out ParamIdx);
                IRM_._AddScalarParam((int)PARAM_TYPE.RPT_WORD, 1, 0, out ParamIdx);
                IRM_._AddScalarParam((int)PARAM_TYPE.RPT_WORD, 1, 0, out ParamIdx);
                IRM_._AddScalarParam((int)PARAM_TYPE.RPT_WORD, 1, 0, out ParamIdx);
                IRM_._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_._AddVectorParam(4, 1, 0, out ParamIdx);
                IRM_._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_._AddVectorParam(6, 1, 0, out ParamIdx);

                // EnumDevices
                IRMIMethod IRM_EnumDevices;

                // Output length DWORD at 0 and output pointer at 4; EnumDevices reads the string
                // through that pair.
                ServerInterface._CreateMethod("EnumDevices", out IRM_EnumDevices);
                IRM_EnumDevices._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_EnumDevices._AddVectorParam(0, 0, 1, out ParamIdx);

                // EnumConnections
                IRMIMethod IRM_EnumConnections;

                ServerInterface._CreateMethod("EnumConnections", out IRM_EnumConnections);
                IRM_EnumConnections._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_EnumConnections._AddVectorParam(0, 0, 1, out ParamIdx);
    
                // NotifyClient
                IRMIMethod IRM_NotifyClient;

                // Input length at 0 and pointer at 4. The server calls this one on the client, and
                // _Invoke decodes it with GetAString.
                ServerInterface._CreateMethod("NotifyClient", out IRM_NotifyClient);
                IRM_NotifyClient._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_NotifyClient._AddVectorParam(0, 1, 0, out ParamIdx);

                // GetConnectionStats
                IRMIMethod IRM_GetConnectionSats;

                // Connection id in at 0, then DWORD at 4, LONGLONG at 8, DWORD at 16 and LONGLONG
                // at 20 out, 28 bytes in all, matching the buffer in GetConnectionStats.
                ServerInterface._CreateMethod("GetConnectionStats", out IRM_GetConnectionSats);
                IRM_GetConnectionSats._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_GetConnectionSats._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetConnectionSats._AddScalarParam((int)PARAM_TYPE.RPT_LONGLONG, 0, 1, out ParamIdx);
                IRM_GetConnectionSats._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetConnectionSats._AddScalarParam((int)PARAM_TYPE.RPT_LONGLONG, 0, 1, out ParamIdx);

                // CreateDevice
                IRMIMethod IRM_CreateDevice;

                // Input string as length at 0 and pointer at 4, result DWORD at 8. StartDevice,
                // StopDevice, DeleteDevice and ConfigDevice below share the same 12-byte layout.
                ServerInterface._CreateMethod("CreateDevice", out IRM_CreateDevice);
                IRM_CreateDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_CreateDevice._AddVectorParam(0, 1, 0, out ParamIdx);
                IRM_CreateDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // StartDevice
                IRMIMethod IRM_StartDevice;

                ServerInterface._CreateMethod("StartDevice", out IRM_StartDevice);
                IRM_StartDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_StartDevice._AddVectorParam(0, 1, 0, out ParamIdx);
                IRM_StartDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // StopDevice
                IRMIMethod IRM_StopDevice;

                ServerInterface._CreateMethod("StopDevice", out IRM_StopDevice);
                IRM_StopDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_StopDevice._AddVectorParam(0, 1, 0, out ParamIdx);
                IRM_StopDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // DeleteDevice
                IRMIMethod IRM_DeleteDevice;

                ServerInterface._CreateMethod("DeleteDevice", out IRM_DeleteDevice);
                IRM_DeleteDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_DeleteDevice._AddVectorParam(0, 1, 0, out ParamIdx);
                IRM_DeleteDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                // ConfigDevice
                IRMIMethod IRM_ConfigDevice;
           
                ServerInterface._CreateMethod("ConfigDevice", out IRM_ConfigDevice);
                IRM_ConfigDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConfigDevice._AddVectorParam(0, 1, 0, out ParamIdx);
                IRM_ConfigDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);    
       

                // ConnectModule
                IRMIMethod IRM_ConnectModule;

                // Module name as length at 0 and pointer at 4, then two output DWORDs at 8 and 12;
                // ConnectModule returns the second and hands back the first as the cookie.
                ServerInterface._CreateMethod("ConnectModule", out IRM_ConnectModule);
                IRM_ConnectModule._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConnectModule._AddVectorParam(0, 1, 0, out ParamIdx);
                IRM_ConnectModule._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_ConnectModule._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                // DisconnectModule
                IRMIMethod IRM_DisconnectModule;

                // Cookie in at 0 and one output DWORD at 4.
                ServerInterface._CreateMethod("DisconnectModule", out IRM_DisconnectModule);
                IRM_DisconnectModule._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_DisconnectModule._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                // UseConnection
                IRMIMethod IRM_UseConnection;

                // Server-to-client call handled in _Invoke. Offsets: three DWORDs at 0, 4 and 8,
                // string length at 12 and pointer at 16, DWORDs at 20 and 24, the only output at
                // 28, and one more input at 32.
                ServerInterface._CreateMethod("UseConnection", out IRM_UseConnection);
                IRM_UseConnection._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UseConnection._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UseConnection._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UseConnection._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UseConnection._AddVectorParam(3, 1, 0, out ParamIdx);
                IRM_UseConnection._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UseConnection._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UseConnection._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_UseConnection._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);


                // UsedConnectionSend
                IRMIMethod IRM_UsedConnectionSend;

                // The layout is packed with no alignment: cookie at 0, id at 4, two bytes at 8 and
                // 9, vector length at 10 and pointer at 14, output at 18, 22 bytes in all.
                ServerInterface._CreateMethod("UsedConnectionSend", out IRM_UsedConnectionSend);
                IRM_UsedConnectionSend._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSend._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSend._AddScalarParam((int)PARAM_TYPE.RPT_BYTE, 1, 0, out ParamIdx);
                IRM_UsedConnectionSend._AddScalarParam((int)PARAM_TYPE.RPT_BYTE, 1, 0, out ParamIdx);
                IRM_UsedConnectionSend._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSend._AddVectorParam(4, 1, 0, out ParamIdx);
                IRM_UsedConnectionSend._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // UsedConnectionCmd
                IRMIMethod IRM_UsedConnectionCmd;

                // Same as UsedConnectionSend with a third byte, which shifts the vector to length
                // 11 and pointer 15 and the output to 19, 23 bytes in all.
                ServerInterface._CreateMethod("UsedConnectionCmd", out IRM_UsedConnectionCmd);
                IRM_UsedConnectionCmd._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionCmd._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionCmd._AddScalarParam((int)PARAM_TYPE.RPT_BYTE, 1, 0, out ParamIdx);
                IRM_UsedConnectionCmd._AddScalarParam((int)PARAM_TYPE.RPT_BYTE, 1, 0, out ParamIdx);
                IRM_UsedConnectionCmd._AddScalarParam((int)PARAM_TYPE.RPT_BYTE, 1, 0, out ParamIdx);
                IRM_UsedConnectionCmd._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionCmd._AddVectorParam(5, 1, 0, out ParamIdx);
                IRM_UsedConnectionCmd._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // UsedConnectionRead
                IRMIMethod IRM_UsedConnectionRead;

                // Cookie at 0 and id at 4 in, two bytes at 8 and 9 and a vector with length at 10
                // and pointer at 14 out, an input DWORD at 18 and the final output at 22, 26 bytes
                // in all.
                ServerInterface._CreateMethod("UsedConnectionRead", out IRM_UsedConnectionRead);
                IRM_UsedConnectionRead._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionRead._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionRead._AddScalarParam((int)PARAM_TYPE.RPT_BYTE, 0, 1, out ParamIdx);
                IRM_UsedConnectionRead._AddScalarParam((int)PARAM_TYPE.RPT_BYTE, 0, 1, out ParamIdx);
                IRM_UsedConnectionRead._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_UsedConnectionRead._AddVectorParam(4, 0, 1, out ParamIdx);
                IRM_UsedConnectionRead._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionRead._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // UsedConnectionRelease
                IRMIMethod IRM_UsedConnectionRelease;

                // Three input DWORDs at 0, 4 and 8, output at 12.
                ServerInterface._CreateMethod("UsedConnectionRelease", out IRM_UsedConnectionRelease);
                IRM_UsedConnectionRelease._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionRelease._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionRelease._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionRelease._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // UsedConnectionLost
                IRMIMethod IRM_UsedConnectionLost;

                // Server-to-client call: cookie at 0 and id at 4 in, output at 8, which _Invoke
                // sets to 0.
                ServerInterface._CreateMethod("UsedConnectionLost", out IRM_UsedConnectionLost);
                IRM_UsedConnectionLost._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionLost._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionLost._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
    

                // UsedConnectionSetActivity
                IRMIMethod IRM_UsedConnectionSetActivity;

                // Two strings follow cookie and id, lengths at 8 and 16 and pointers at 12 and 20,
                // with the output at 24, 28 bytes in all.
                ServerInterface._CreateMethod("UsedConnectionSetActivity", out IRM_UsedConnectionSetActivity);
                IRM_UsedConnectionSetActivity._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivity._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivity._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivity._AddVectorParam(2, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivity._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivity._AddVectorParam(4, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivity._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // UsedConnectionSetActivityStage
                IRMIMethod IRM_UsedConnectionSetActivityStage;

                // One string after cookie and id, length at 8 and pointer at 12, output at 16.
                ServerInterface._CreateMethod("UsedConnectionSetActivityStage", out IRM_UsedConnectionSetActivityStage);
                IRM_UsedConnectionSetActivityStage._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivityStage._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivityStage._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivityStage._AddVectorParam(2, 1, 0, out ParamIdx);
                IRM_UsedConnectionSetActivityStage._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // ConnectToDevice
                IRMIMethod IRM_ConnectToDevice;

                // Four strings, each a length DWORD followed by its pointer, interleaved with
                // scalars. Offsets: cookie 0, first string 4/8, second 12/16, serial 20, third
                // 24/28, fourth 32/36, flag 40, outputs at 44 and 48, 52 bytes in all.
                ServerInterface._CreateMethod("ConnectToDevice", out IRM_ConnectToDevice);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddVectorParam(1, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddVectorParam(3, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddVectorParam(6, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddVectorParam(8, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_ConnectToDevice._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                // UserAdded
                IRMIMethod IRM_UserAdded;

                // Input string only, length at 0 and pointer at 4, with no output parameter;
                // UserRemoved below matches.
                ServerInterface._CreateMethod("UserAdded", out IRM_UserAdded);
                IRM_UserAdded._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UserAdded._AddVectorParam(0, 1, 0, out ParamIdx);

                // UserRemoved
                IRMIMethod IRM_UserRemoved;

                ServerInterface._CreateMethod("UserRemoved", out IRM_UserRemoved);
                IRM_UserRemoved._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_UserRemoved._AddVectorParam(0, 1, 0, out ParamIdx);


                    // GetPostgre
                IRMIMethod IRM_GetPostgre;

                // Three output strings as length/pointer pairs at 0/4, 8/12 and 16/20, then an
                // output DWORD at 24.
                ServerInterface._CreateMethod("GetPostgre", out IRM_GetPostgre);
                IRM_GetPostgre._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetPostgre._AddVectorParam(0, 0, 1, out ParamIdx);
                IRM_GetPostgre._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetPostgre._AddVectorParam(2, 0, 1, out ParamIdx);
                IRM_GetPostgre._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetPostgre._AddVectorParam(4, 0, 1, out ParamIdx);
                IRM_GetPostgre._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                    // GetSysLog
                IRMIMethod IRM_GetSysLog;

                // Output vector of per-component log flags, length at 0 and pointer at 4, then an
                // output DWORD at 8.
                ServerInterface._CreateMethod("GetSysLog", out IRM_GetSysLog);
                IRM_GetSysLog._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetSysLog._AddVectorParam(0, 0, 1, out ParamIdx);
                IRM_GetSysLog._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                    // SetSysLog
                IRMIMethod IRM_SetSysLog;

                // Input vector with length at 0 and pointer at 4, output DWORD at 8.
                ServerInterface._CreateMethod("SetSysLog", out IRM_SetSysLog);
                IRM_SetSysLog._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetSysLog._AddVectorParam(0, 1, 0, out ParamIdx);
                IRM_SetSysLog._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                    // GetSysLogStats
                IRMIMethod IRM_GetSysLogStats;

                // Output string at 0/4, then output DWORDs at 8 and 12.
                ServerInterface._CreateMethod("GetSysLogStats", out IRM_GetSysLogStats);
                IRM_GetSysLogStats._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetSysLogStats._AddVectorParam(0, 0, 1, out ParamIdx);
                IRM_GetSysLogStats._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetSysLogStats._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                    // CleanLog
                IRMIMethod IRM_CleanLog;

                // A single output DWORD, which CleanLog never reads.
                ServerInterface._CreateMethod("CleanLog", out IRM_CleanLog);
                IRM_CleanLog._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
  
    
                IRMIMethod IRM_GetRedial;

                // Six output DWORDs; GetRedial reads only the first five.
                ServerInterface._CreateMethod("GetRedial", out IRM_GetRedial);
                IRM_GetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                    // SetRedial
                IRMIMethod IRM_SetRedial;

                // Five input DWORDs then one output at 20.
                ServerInterface._CreateMethod("SetRedial", out IRM_SetRedial);
                IRM_SetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetRedial._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                // GetTaskSteps
                IRMIMethod IRM_GetTaskSteps;

                // Three output DWORDs; GetTaskSteps reads the first two.
                ServerInterface._CreateMethod("GetTaskSteps", out IRM_GetTaskSteps);
                IRM_GetTaskSteps._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetTaskSteps._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);
                IRM_GetTaskSteps._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                // SetTaskSteps
                IRMIMethod IRM_SetTaskSteps;

                // Two input DWORDs, one output at 8.
                ServerInterface._CreateMethod("SetTaskSteps", out IRM_SetTaskSteps);
                IRM_SetTaskSteps._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetTaskSteps._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetTaskSteps._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);


                // SetNotifications
                IRMIMethod IRM_SetNotifications;

                // Input flag at 0 and output at 4; SetEventNotifications below has the same shape.
                ServerInterface._CreateMethod("SetNotifications", out IRM_SetNotifications);
                IRM_SetNotifications._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetNotifications._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

                // SetEventNotifications
                IRMIMethod IRM_SetEventNotifications;

                ServerInterface._CreateMethod("SetEventNotifications", out IRM_SetEventNotifications);
                IRM_SetEventNotifications._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 1, 0, out ParamIdx);
                IRM_SetEventNotifications._AddScalarParam((int)PARAM_TYPE.RPT_DWORD, 0, 1, out ParamIdx);

            }
            catch(Exception)
            {
                // Reached when creating the interface or any of its methods throws; methods
                // already declared stay on ServerInterface.
                MessageBox.Show("Не удалось инициализировать главный интерфейс");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a second TCP device whose incoming connections are routed to the server in
        /// _IncomingConnection. Returns false without a message on failure, leaving PGClient null.
        /// </summary>
        public bool InitPGRouter(int Port)
        {
            try
            {
                // The port is spliced into the configuration XML as decimal text, for example Port
                // 5433 gives <port>5433</port>.
                SLib._CreateTCPDevice("<config><name>PGClients</name><port>" + Port + "</port></config>", this, 0, out PGClient);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires Init to have succeeded. The first block opens the TCP stream and connects the
        /// Server device to it, and the second runs the MSRV handshake on that stream and binds the
        /// RMI protocol. Each block returns false with its own message, and a failure in the second
        /// block leaves the TCP connection open.
        /// </summary>
        public bool ConnectServer(string Address,int Port,string ConnectionPassword)
        {
            // Saved before any connection attempt, so ServerPort holds the requested port even if
            // the connection then fails.
            ServerPort = Port;

            UInt32 hDev = 0;
            UInt32 hDevStream = 0;

            try
            {
                hDev = 0;

                Server._GetHandle(out hDev);

                // The stream is created against the Server device's handle, which ties the new
                // stream to that device.
                SLib._CreateTCPStream(hDev, Address, Port, 0, out ServerStream);

                hDevStream = 0;

                ServerStream._GetHandle(out hDevStream);

                ((IMediaDevice)(Server))._Connect(hDevStream);
            }
            catch (Exception)
            {
                MessageBox.Show("Не удалось подключиться к серверу");
                return false;

            }

            try
            {
                // The handle is read again here because this block does not share the locals set
                // in the try block above.
                hDevStream = 0;

                ServerStream._GetHandle(out hDevStream);

                // The MSRV protocol runs over the stream handle. _ConnectDevice takes the same
                // first value and password, so the two calls must stay in step.
                SLib._CreateMSRVProto(888, ConnectionPassword, 17, hDevStream, 0, out ServerMSRV);

                ServerMSRV._ConnectDevice(888, ConnectionPassword, 3000);

                int ServerResult = 0;
                // Announces this side as an RMI client. The server's answer lands in ServerResult,
                // and only a thrown exception stops the connection.
                ServerMSRV._SendClientType(out ServerResult, (int)CLIENT_TYPE.CT_RMI, 3000);

                UInt32 hMSRV = 0;
                UInt32 hInterface = 0;

                ServerMSRV._GetHandle(out hMSRV);
                ServerInterface._GetHandle(out hInterface);

                // Binds the MSRV connection to the declared interface and registers this instance
                // as receiver, so server-initiated calls reach _Invoke. From here on the wrappers
                // can call ServerRMI._Call.
                SLib._CreateRMIProto(hMSRV, hInterface, this, 0, out ServerRMI);
            }
            catch (Exception)
            {
                MessageBox.Show("Не удалось получить интерфейс сервера");
                return false;

            }


            return true;
        }

        /// <summary>
        /// Releases then destroys both devices in that order, and finally detaches the logger. Both
        /// Server and PGClient must exist, since each handle is read unconditionally.
        /// </summary>
        public void Dispose()
        {
            UInt32 hDev;

            hDev = 0;
            Server._GetHandle(out hDev);

            SLib._ReleaseDevice(hDev, 0);
            SLib._DestroyDevice(hDev, 0);

            hDev = 0;
            PGClient._GetHandle(out hDev);

            SLib._ReleaseDevice(hDev, 0);
            SLib._DestroyDevice(hDev, 0);

            SLib._SetEventLogger(null);
        }

        /// <summary>
        /// When false, _Invoke returns at once and leaves the server's buffer untouched, so every
        /// output field goes back exactly as it arrived.
        /// </summary>
        public bool AcceptNotification = true;

        /// <summary>
        /// Called by SLib for each accepted stream on either device. The device is blocked first,
        /// and only streams on PGClient get a router to the server; any other device's connection
        /// gets no further handling here.
        /// </summary>
        public void _IncomingConnection(ITCPDevice Device, ITCPStream Stream)
        {
            UInt32 hDev = 0;
            Device._GetHandle(out hDev);
            SLib._BlockDevice(hDev);

            try
            {

                UInt32 hServerDev = 0;
                Server._GetHandle(out hServerDev);

                UInt32 hStream = 0;
                Stream._GetHandle(out hStream);
                            
                // PGClients

                if (Device == PGClient)
                {
                    IPGMSRVRouter PGMSRVRouter;
                            
                    // The router joins the local stream to a connection towards the configured
                    // server address and ServerPort. The address comes from application settings,
                    // not from ConnectServer, so the two must name the same server.
                    SLib._CreatePGMSRVRouter(hServerDev,hStream,JaldeZa.Properties.Settings.Default.ServerAddress,ServerPort,"11111",out PGMSRVRouter);

                    // A null router without an exception gets its own message and ends the
                    // handler; exceptions go to the catch below instead.
                    if (PGMSRVRouter == null)
                    {
                        MessageBox.Show("Cannot create PG-MSRV router");
                        return;
                    }

                    UInt32 hPGMSRVROuter = 0;

                    PGMSRVRouter._GetHandle(out hPGMSRVROuter);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка создания PG подключения: " + ex.Message);
            }
        }

        /// <summary>
        /// Serializes _ConnectionLost, so two loss events cannot free the same protocol objects at
        /// once.
        /// </summary>
        private object PGClientLocker = new object();
            

        /// <summary>
        /// Handles the loss of any stream on either device. It looks up the MSRV protocol on the
        /// stream to learn the client type and frees the matching RMI or PG objects. It then
        /// restarts the program, except when a PGClient stream without an MSRV protocol is lost,
        /// which returns early. Every other path, including an RMI or PG stream on Server, reaches
        /// the restart code.
        /// </summary>
        public void _ConnectionLost(ITCPDevice Device, ITCPStream Stream)
        {
 
            // The whole body, restart included, runs inside the lock, so a second loss event waits
            // until this one has finished or killed the process.
            lock (PGClientLocker)
            {

            int ClientType = 0;

            UInt32 hStream = 0;
            Stream._GetHandle(out hStream);

            ((IMediaDevice)(Server))._BlockStream(hStream);

            IMSRVProto Proto;

            // A null result means the stream carried no MSRV protocol, which sends control to the
            // else branch below.
            SLib._GetMSRVProtoSTREAM(hStream, 0, out Proto);

            if (Proto != null)
            {
            
                UInt32 hProto = 0;
                Proto._GetHandle(out hProto);

                // The client type is read before the protocol is released, since after the release
                // the object may no longer be usable.
                Proto._getClientType(out ClientType);


                SLib._ReleaseMSRVProto(hProto, 0);

                // An RMI client is gone: its RMI protocol is looked up by stream, and both it and
                // the MSRV protocol beneath it are released and destroyed.
                if (ClientType == (int)CLIENT_TYPE.CT_RMI)
                {
                    RMILost = true;

                    IRMIProto DR;
                        
                    SLib._GetRMIProtoSTREAM(hStream, 0, out DR);

                    IMSRVProto MP;

                    DR._getProto(out MP);
                        
                    UInt32 hDR = 0;
                    DR._GetHandle(out hDR);

                    UInt32 hMP = 0;
                    MP._GetHandle(out hMP);


                    SLib._ReleaseRMIProto(hDR, 0);
    
                    SLib._ReleaseRMIProto(hDR, 0);
                    SLib._DestroyRMIProto(hDR, 0);

                    SLib._ReleaseMSRVProto(hMP, 0);
                    SLib._DestroyMSRVProto(hMP, 0);
                }
                    
                // A PG client on the server side: its router is found by stream and released, then
                // destroyed. A PG type on PGClient only sets PGLost.
                if (ClientType == (int)CLIENT_TYPE.CT_PG)
                {
                    PGLost = true;

                    if (Device == Server)
                    {
                        IPGMSRVRouter Router;
                        SLib._GetConnectedPGMSRVRouter(hStream, 0, out Router);

                        if (Router != null)
                        {
                            UInt32 hPGMSRVROuter = 0;
                            Router._GetHandle(out hPGMSRVROuter);

                            SLib._ReleasePGMSRVRouter(hPGMSRVROuter);
                            SLib._DestroyPGMSRVRouter(hPGMSRVROuter);
                        }
                    }
                }
            }
            else
            {
                // No MSRV protocol on the stream: the loss is counted as a PG connection loss.
                PGLost = true;

                if (Device == PGClient)
                {
                    IPGMSRVRouter Router;
                    // The lookup here differs from the one in the branch above: that one finds a
                    // router by its server-side stream, this one by its local stream.
                    SLib._GetPGMSRVRouter(hStream, 0, out Router);

                    if (Router != null)
                    {
                        UInt32 hPGMSRVROuter = 0;
                        Router._GetHandle(out hPGMSRVROuter);

                        SLib._ReleasePGMSRVRouter(hPGMSRVROuter);
                        SLib._DestroyPGMSRVRouter(hPGMSRVROuter);
                    }

                    // a local PG client closing its connection is no loss of the server: no restart
                    return;
                }
            }
                
            // Restart path. The install directory is read from the local-machine registry, the
            // program in it is launched, and this process kills itself, so all state here is lost
            // without Dispose running.
            RegistryKey Key = Registry.LocalMachine.OpenSubKey("Software\\Mirevel\\Energo\\2.1");

            // Without the key no restart happens. The handler returns, and the process keeps
            // running with its link gone.
            if (Key == null)
            {
                MessageBox.Show("Необходимо переустановить сервер", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string Path = (string)Key.GetValue("Directory");

            // The path is wrapped in quotes so a directory containing spaces still names one file,
            // for example "C:\Program Files\App\JaldeZa.exe".
            string NewPath = "\"" + Path + "\\JaldeZa.exe\"";
                
                Process p = Process.Start(NewPath);

                // If the launch fails the handler returns and this process is not killed, so the
                // user is never left with no instance running.
                if (p == null)
                {
                    MessageBox.Show("Не удалось запустить администратор", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                    
                // The kill comes only after the new instance has started, so there is no gap in
                // which neither process runs.
                Process pp = Process.GetCurrentProcess();
                pp.Kill();

            }
        }

        /// <summary>
        /// Entry point for calls from the server. Data is the first byte of the native parameter
        /// buffer and Size its length. The buffer is copied into Message, decoded by method index,
        /// any output is written into Message, and the whole buffer is copied back so the server
        /// sees the results. An unknown MethodIdx is copied back unchanged.
        /// </summary>
        public void _Invoke(UInt32 Address,UInt16 Port,int MethodIdx, ref byte Data, int Size)
        {

            if (AcceptNotification == false)
                return;

            // Working on a managed copy lets the helpers index it as an array, since they take
            // byte arrays and not pointers.
            byte[] Message = new byte[Size];

            unsafe
            {
                // fixed pins the referenced byte so its address stays put while Marshal.Copy reads
                // Size bytes from it.
                fixed (byte* DataPnt = &Data)
                {
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(DataPnt), Message, 0, Size);
                }

                switch (MethodIdx)
                {
                    case (int)method_p.NOTIFY_CLIENT:
                        {
                            string s = "";

                            // The text's length sits at 0 and its pointer at 4, as declared for
                            // NotifyClient, and it is decoded as single-byte text.
                            GetAString(ref Message, 4, 0, ref s);

                            if (OnNotification != null)
                                OnNotification(s);
                        }
                        break;

                    // Trace of the offsets: ModuleCookie at 0, ConnectionId at 4, Serial at 8,
                    // Version with length at 12 and pointer at 16, BaseVersion at 20, the New flag
                    // at 24 and ConnectionType at 32. The result goes to 28, the one output slot,
                    // which the decode skips over.
                    case (int)method_p.USE_CONNECTION:
                        {
                            UInt32 ModuleCookie = 0;
                            UInt32 ConnectionId = 0;
                            UInt32 Serial = 0;
                            string Version = "";

                            UInt32 BaseVersion = 0;
                            bool New = false;

                            UInt32 ConnectionType = 0;

                            int ByteOffset = 0;
                            

                            ByteOffset = GetDWORD(ref Message, ByteOffset, ref ModuleCookie);
                            ByteOffset = GetDWORD(ref Message, ByteOffset, ref ConnectionId);
                            ByteOffset = GetDWORD(ref Message, ByteOffset, ref Serial);
                            // The size offset is the current position (12) and the pointer sits 4
                            // past it (16). GetString returns 20, which is where BaseVersion
                            // begins.
                            ByteOffset = GetString(ref Message, ByteOffset + 4, ByteOffset, ref Version);
                            ByteOffset = GetDWORD(ref Message, ByteOffset, ref BaseVersion);

                            UInt32 temp = 0;

                            ByteOffset = GetDWORD(ref Message, ByteOffset, ref temp);

                            // Only exactly 1 counts as new; 0 or any other value leaves New false.
                            if (temp == 1)
                                New = true;

                            // The +4 steps over the output slot at 28 to reach ConnectionType at
                            // 32.
                            ByteOffset = GetDWORD(ref Message, ByteOffset + 4, ref ConnectionType);
       

                            if (OnUseConnection != null)
                            {
                                bool Result = OnUseConnection((UInt32)ModuleCookie, (UInt32)ConnectionId, (UInt32)Serial, Version, (UInt32)BaseVersion, New, (int)ConnectionType);

                                // Recomputed as a fixed 28 because ByteOffset now points past
                                // ConnectionType; 7 * 4 is the position of the eighth declared
                                // parameter, the output.
                                ByteOffset = 7 * 4;


                                if (Result)
                                    PutDWORD(ref Message, ByteOffset, 1);
                                else
                                    PutDWORD(ref Message, ByteOffset, 0);
                            }                           
                    }
                        break;

                    // Cookie at 0 and Id at 4. After the delegate runs, 0 is written to the output
                    // at 8; with no delegate the slot keeps its incoming value.
                    case (int)method_p.USED_CONNECTION_LOST:
                        {
                            UInt32 Cookie = 0;
                            UInt32 Id = 0;

                            int ByteOffset = 0;
                            ByteOffset = GetDWORD(ref Message, ByteOffset, ref Cookie);
                            ByteOffset = GetDWORD(ref Message, ByteOffset, ref Id);

                            if (OnUsedConnectionLost != null)
                            {
                                OnUsedConnectionLost((UInt32)Cookie, (UInt32)Id);

                                ByteOffset = 2 * 4;

                                PutDWORD(ref Message, ByteOffset, 0);
                            }
                        }
                        break;
                }

                // Copying the whole of Message back is what delivers the written results to the
                // server; without it, the PutDWORD calls above would change only the managed copy.
                fixed (byte* DataPnt = &Data)
                {
                    System.Runtime.InteropServices.Marshal.Copy(Message, 0, new IntPtr(DataPnt), Size);
                }
            }
            

        }


        /// <summary>
        /// Turns MSRV and RMI result codes into Russian display texts, with one default text for
        /// any other value. Both enums share one switch, so their members must all have distinct
        /// values. Values are matched exactly as the enum members, so a nonzero negated result from
        /// the wrappers below only matches once its sign is undone.
        /// </summary>
        public string ErrorToString(int Err)
        {
            switch (Err)
            {
                // Общие
                case (int)MSRV_ERROR.MSRV_ERROR_OK:
                    return "OK";

                case (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR:
                    return "Неизвестная ошибка";

                case (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED:
                    return "Отказано в доступе";

                // RMI
                case (int)RMI_ERROR.RMI_DEVICE_NOT_FOUND:
                    return "Устройство не найдено";

                case (int)RMI_ERROR.RMI_DEVICE_ALREADY_EXISTS:
                    return "Устройство уже существует";

                case (int)RMI_ERROR.RMI_DEVICE_ALREADY_STARTED:
                    return "Устройство уже запущено";

                case (int)RMI_ERROR.RMI_DEVICE_STILL_STARTED:
                    return "Устройство еще запущено";

                case (int)RMI_ERROR.RMI_DEVICE_ALREADY_STOPPED:
                    return "Устройство уже остановлено";

                case (int)RMI_ERROR.RMI_ERROR_CANNOT_INTERPRET_XML:
                    return "Ошибка инерпретации XML";

                default:
                    return "не известная ошибка";
            }

        }


        /// <summary>
        /// Sends a 6-byte all-output buffer and fills the public Version fields from it. Returns
        /// 0-style OK or the negated unknown-error code; any failure, access errors included, gives
        /// unknown error here.
        /// </summary>
        public int GetVersion()
        {
            byte[] Buffer = new byte[3 * 2];

            try
            {
                ServerRMI._Call("GetVersion", ref Buffer[0], Buffer.Length);

                int BufferOffset = 0;

                BufferOffset = GetWORD(ref Buffer, BufferOffset, ref Version_Major);
                BufferOffset = GetWORD(ref Buffer, BufferOffset, ref Version_Minor);
                BufferOffset = GetWORD(ref Buffer, BufferOffset, ref Version_Build);
            }
            catch(Exception)
            {
                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Packs four WORDs, then User and Password as UTF-16 strings. Each int is cut to 16 bits,
        /// so for example 70000 goes out as 4464. Only _Call's exception signals rejection; nothing
        /// is read back.
        /// </summary>
        public int Authorize(
            int ClientType, 
            int Version_Major, 
            int Version_Minor, 
            int Version_Build,
            string User,string Password)
        {
            byte[] Buffer = new byte[4 * 2 + 4 * 4];

            try
            {
                int BufferOffset = 0;

                BufferOffset = PutWORD(ref Buffer, BufferOffset, (UInt16)ClientType);
                BufferOffset = PutWORD(ref Buffer, BufferOffset, (UInt16)Version_Major);
                BufferOffset = PutWORD(ref Buffer, BufferOffset, (UInt16)Version_Minor);
                BufferOffset = PutWORD(ref Buffer, BufferOffset, (UInt16)Version_Build);

                // Trace: after the WORDs the offset is 8, so User's size goes to 8 and its pointer
                // to 12, returning 16. Password's size then goes to 16 and its pointer to 20,
                // ending at 24, the buffer's full length.
                BufferOffset = PutString(ref Buffer, BufferOffset + 4, BufferOffset, User);
                BufferOffset = PutString(ref Buffer, BufferOffset + 4, BufferOffset, Password);

                ServerRMI._Call("Authorize", ref Buffer[0], Buffer.Length);
            }
            catch (Exception ex)
            {
                // COM interop turns an access-denied HRESULT into UnauthorizedAccessException, so
                // this maps a server refusal to the negated access-denied code. The same pattern
                // recurs in the wrappers below.
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }


        /// <summary>
        /// Fetches the device list as one UTF-16 string through the output pair at 0 and 4. The
        /// string keeps its terminator, which GetDeviceList strips.
        /// </summary>
        public int EnumDevices(ref string Devices)
        {
            byte[] Buffer = new byte[8];

            try
            {
                ServerRMI._Call("EnumDevices", ref Buffer[0], Buffer.Length);

                GetString(ref Buffer, 4, 0, ref Devices);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Turns the server's device XML into typed objects, one for each &lt;device&gt; element of
        /// a known type. Access errors, other call failures and parse errors each show a message
        /// box and return null, so callers must treat null as failure and not as an empty list.
        /// </summary>
        public List<ServerDevice> GetDeviceList()
        {
            string Devices = "";
            List<ServerDevice> DeviceList = new List<ServerDevice>();

            int Result = EnumDevices(ref Devices);

            if (Result == -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED)
            {
                MessageBox.Show("Доступ запрещен", "Получение списка устройств");
                return null;
            }

            if (Result != (int)MSRV_ERROR.MSRV_ERROR_OK)
            {
                MessageBox.Show("Не предвиденная ошибка", "Получение списка устройств");
                return null;
            }

            XmlDocument Doc = new XmlDocument();
            // With no resolver, LoadXml fetches no external DTDs or entities that the server's XML
            // might reference.
            Doc.XmlResolver = null;

            try
            {
                // Drops the terminator character GetString left at the end. An empty reply makes
                // Remove(-1) throw, which lands in the catch below.
                Devices = Devices.Remove(Devices.Length - 1);

                Doc.LoadXml(Devices);

                XmlElement Root = Doc.DocumentElement;

                // GetElementsByTagName finds <device> elements at any depth under the root, not
                // only direct children.
                XmlNodeList Nodes = Root.GetElementsByTagName("device");

                for (int i = 0; i < Nodes.Count; i++)
                {
                    // Parsing first as the base type only reads the type attribute; the element is
                    // then parsed again into the matching subclass.
                    ServerDevice Device = new ServerDevice();
                    Device.FromXML(Nodes[i] as XmlElement);

                    // Types with no case, RS232 included, are left out of the list without any
                    // message. USB devices keep the base class, since it has no fields of its own.
                    switch (Device.Type)
                    {
                        case (int)DEVICE_TYPE.DT_TCP:
                            {
                                ServerTCPDevice TCPDevice = new ServerTCPDevice();
                                TCPDevice.FromXML(Nodes[i] as XmlElement);
                                DeviceList.Add(TCPDevice);
                            }
                            break;

                        case (int)DEVICE_TYPE.DT_MODEM:
                            {
                                ServerModemDevice ModemDevice = new ServerModemDevice();
                                ModemDevice.FromXML(Nodes[i] as XmlElement);
                                DeviceList.Add(ModemDevice);
                            }
                            break;

                        case (int)DEVICE_TYPE.DT_USB:
                            {
                                ServerDevice USBDevice = new ServerDevice();
                                USBDevice.FromXML(Nodes[i] as XmlElement);
                                DeviceList.Add(USBDevice);
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации ответа", "Получение списка устройств");
                return null;
            }

            return DeviceList;
        }

        /// <summary>
        /// Base record for one server device, filled from and written to the same &lt;device&gt;
        /// XML element that EnumDevices returns.
        /// </summary>
        public class ServerDevice
        {
            public int Type { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// Turns the numeric type into a short label, with a Russian default for codes that
            /// have no case.
            /// </summary>
            public string TextType {
                get 
                {
                    switch (Type)
                    {
                        case (int)DEVICE_TYPE.DT_RS232:
                            return "RS232";

                        case (int)DEVICE_TYPE.DT_TCP:
                            return "TCP";

                        case (int)DEVICE_TYPE.DT_MODEM:
                            return "Modem";

                        case (int)DEVICE_TYPE.DT_USB:
                            return "USB";

                        default:
                            return "не известно";
                    }
                } }

            public string State { get; set; }

            /// <summary>
            /// Starts as empty text and changes only if the XML has a &lt;newname&gt; element.
            /// </summary>
            public string NewName = "";

            public ServerDevice()
            {
                Type = (int)DEVICE_TYPE.DT_NOT_DEFINED;
                Name = "";
            }

            /// <summary>
            /// The type and name attributes are required: if either is missing, Attributes[...]
            /// returns null and the access throws out of this method, since it sits outside the
            /// try. The optional state and newname elements are read inside the try, and the method
            /// returns true whenever it does not throw.
            /// </summary>
            public virtual bool FromXML(XmlElement root)
            {
                Type = int.Parse(root.Attributes["type"].Value);
                Name = root.Attributes["name"].Value;

                try
                {
                    if (root.GetElementsByTagName("state").Count != 0)
                        State = root.GetElementsByTagName("state")[0].InnerText;

                    if (root.GetElementsByTagName("newname").Count != 0)
                        NewName = root.GetElementsByTagName("newname")[0].InnerText;

                }
                catch (Exception)
                {
                }

                return true;
            }

            /// <summary>
            /// Writes only type and name; State and NewName are not serialized.
            /// </summary>
            public virtual string ToXMLString()
            {
                string Out = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";
                
                Out += "</device>";

                return Out;
            }
        }


        /// <summary>
        /// TCP device with one port number.
        /// </summary>
        public class ServerTCPDevice : ServerDevice
        {
            public int Port;

            public ServerTCPDevice()
            {
                Type = (int)DEVICE_TYPE.DT_TCP;

                Port = 0;
            }

            /// <summary>
            /// Repeats the base attribute reads rather than calling base. A missing or unparsable
            /// &lt;port&gt; leaves Port at 0, and a parse failure also skips reading state and
            /// newname, since they come after it in the same try.
            /// </summary>
            public override bool FromXML(XmlElement root)
            {
                Type = int.Parse(root.Attributes["type"].Value);
                Name = root.Attributes["name"].Value;

                try
                {
                    if (root.GetElementsByTagName("port").Count != 0)
                        Port = int.Parse(root.GetElementsByTagName("port")[0].InnerText);

                    else
                        Port = 0;

                    if (root.GetElementsByTagName("state").Count != 0)
                        State = root.GetElementsByTagName("state")[0].InnerText;

                    if (root.GetElementsByTagName("newname").Count != 0)
                        NewName = root.GetElementsByTagName("newname")[0].InnerText;

                }
                catch (Exception)
                {
                    Port = 0;
                }

                return true;
            }

            public override string ToXMLString()
            {
                string Out = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";
                Out += "\t<port>" + Port + "</port>\n";
                Out += "</device>";
                
                return Out;
            }
        }

        /// <summary>
        /// Serial-line settings plus a list of init strings.
        /// </summary>
        public class ServerModemDevice : ServerDevice
        {
            public string Port;
            public int Speed;
            public int DataBits;
            public int StopBits;
            public int Parity;

            public List<string> Inits = new List<string>();

            public ServerModemDevice()
            {
                Type = (int)DEVICE_TYPE.DT_MODEM;

                // Defaults that stay in place for any field the XML leaves out.
                Port = "COM1";
                Speed = 9600;
                DataBits = 8;
                StopBits = 0;
                Parity = 2;
            }

            /// <summary>
            /// State is optional, but port, speed, data bits, stop bits and parity must all be
            /// present. The first one missing or unparsable throws into the empty catch, so the
            /// fields after it keep their defaults, init strings and newname are skipped, and the
            /// method still returns true.
            /// </summary>
            public override bool FromXML(XmlElement root)
            {
                Type = int.Parse(root.Attributes["type"].Value);
                Name = root.Attributes["name"].Value;

                try
                {
                    if (root.GetElementsByTagName("state").Count != 0)
                        State = root.GetElementsByTagName("state")[0].InnerText;

                    Port = root.GetElementsByTagName("port")[0].InnerText;
                    Speed = int.Parse(root.GetElementsByTagName("speed")[0].InnerText);
                    DataBits = int.Parse(root.GetElementsByTagName("databits")[0].InnerText);
                    StopBits = int.Parse(root.GetElementsByTagName("stopbits")[0].InnerText);
                    Parity = int.Parse(root.GetElementsByTagName("parity")[0].InnerText);

                    XmlNodeList Nodes = root.GetElementsByTagName("init");

                    // Clearing first means parsing twice into one object replaces the list rather
                    // than doubling it.
                    Inits.Clear();

                    for (int i = 0; i < Nodes.Count; i++)
                        Inits.Add(Nodes[i].InnerText);

                    if (root.GetElementsByTagName("newname").Count != 0)
                        NewName = root.GetElementsByTagName("newname")[0].InnerText;

                }
                catch (Exception)
                {
                }

                return true;
            }

            public override string ToXMLString()
            {
                string Out = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";

                Out += "\t<port>" + Port + "</port>\n";
                Out += "\t<speed>" + Speed + "</speed>\n";
                Out += "\t<databits>" + DataBits + "</databits>\n";
                Out += "\t<stopbits>" + StopBits + "</stopbits>\n";
                Out += "\t<parity>" + Parity + "</parity>\n";

                int i;

                // Each init string goes inside CDATA, so characters like < and & pass through
                // without escaping; a string containing "]]>" would end the section early.
                for (i = 0; i < Inits.Count; i++)
                    Out += "\t<init><![CDATA[" + Inits[i] + "]]></init>\n";
                
                Out += "</device>";
                
                return Out;
            }
        }


        /// <summary>
        /// Same as EnumDevices except that the reply is decoded as single-byte text, so the two
        /// list calls must keep their different decoders.
        /// </summary>
        public int EnumConnections(ref string Connections)
        {
            byte[] Buffer = new byte[8];

            try
            {
                ServerRMI._Call("EnumConnections", ref Buffer[0], Buffer.Length);

                GetAString(ref Buffer, 4, 0, ref Connections);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Mirrors GetDeviceList for &lt;connection&gt; elements, choosing the object type by the
        /// type attribute. FromXML's return value is ignored, so a connection whose fields failed
        /// to parse, after showing its own message box, is still added with the fields set before
        /// the failure.
        /// </summary>
        public List<ServerConnection> GetConnectionsList()
        {
            string Connections = "";
            List<ServerConnection> ConnectionList = new List<ServerConnection>();

            int Result = EnumConnections(ref Connections);

            if (Result == -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED)
            {
                MessageBox.Show("Доступ запрещен", "Получение списка соединений");
                return null;
            }

            if (Result != (int)MSRV_ERROR.MSRV_ERROR_OK)
            {
                MessageBox.Show("Не предвиденная ошибка", "Получение списка соединений");
                return null;
            }

            XmlDocument Doc = new XmlDocument();
            Doc.XmlResolver = null;

            try
            {
                Connections = Connections.Remove(Connections.Length - 1);

                Doc.LoadXml(Connections);

                XmlElement Root = Doc.DocumentElement;

                XmlNodeList Nodes = Root.GetElementsByTagName("connection");

                for (int i = 0; i < Nodes.Count; i++)
                {
                    ServerConnection Connection = new ServerConnection();
                    // This first parse only picks the type; it shows a message box for any missing
                    // field, so a broken element can show the same message twice.
                    Connection.FromXML(Nodes[i] as XmlElement);

                    switch (Connection.Type)
                    {
                        case (int)CONNECTION_TYPE.CONNECTION_UNDEFINED:
                            ConnectionList.Add(Connection);
                            break;

                        case (int)CONNECTION_TYPE.CONNECTION_DEVICE:
                            {
                                ServerDeviceConnection DeviceConnection = new ServerDeviceConnection();
                                DeviceConnection.FromXML(Nodes[i] as XmlElement);
                                ConnectionList.Add(DeviceConnection);
                            }
                            break;

                        case (int)CONNECTION_TYPE.CONNECTION_CLIENT:
                            {
                                ServerClientConnection ClientConnection = new ServerClientConnection();
                                ClientConnection.FromXML(Nodes[i] as XmlElement);
                                ConnectionList.Add(ClientConnection);
                            }
                            break;

                        // Type 3 is matched by number rather than by a CONNECTION_TYPE member, and
                        // gets the class with no fields beyond the base.
                        case 3:
                            {
                                ServerPGConnection PGConnection = new ServerPGConnection();
                                PGConnection.FromXML(Nodes[i] as XmlElement);
                                ConnectionList.Add(PGConnection);
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации ответа", "Получение списка устройств");
                return null;
            }

            return ConnectionList;
        }

        /// <summary>
        /// One server connection with activity text and traffic counters. The time fields are whole
        /// seconds, and the Text properties format them for display.
        /// </summary>
        public class ServerConnection
        {
            public int Id;

            public int Type { get; set; }
            public string Device { get; set; }
            public string Address { get; set; }
            public string Module { get; set; }

            public string Activity { get; set; }
            public string ActivityStage { get; set; }

            public int ActivityStart { get; set; }
            /// <summary>
            /// The int is taken as seconds, turned into ticks (10,000 per millisecond times 1,000
            /// per second) and counted from year 1, then moved 1969 years ahead so the result lands
            /// in the 1970s. Example: 0 shows as 0:0:0 1/1/1970. Fields are not zero-padded, and a
            /// negative value makes the DateTime constructor throw.
            /// </summary>
            public string TextActivityStart
            {
                get 
                { 
                    Int64 tick = ActivityStart * 10000L * 1000L;
                    DateTime d = new DateTime(tick);
                    d = d.AddYears(1969);
                    string t = d.Hour + ":" + d.Minute + ":" + d.Second + " " + d.Day + "/" + d.Month + "/" + d.Year;
                
                    return t;
                }
            }

            public int CreateTime { get; set; }
            /// <summary>
            /// Same conversion and format as TextActivityStart, applied to CreateTime.
            /// </summary>
            public string TextCreated
            {
                get 
                {
                    Int64 tick = CreateTime * 10000L * 1000L;
                    DateTime d = new DateTime(tick);
                    d = d.AddYears(1969);
                    string t = d.Hour + ":" + d.Minute + ":" + d.Second + " " + d.Day + "/" + d.Month + "/" + d.Year;

                    return t;
                }
            }

            public int Sent {get;set;}
            public int SentTime {get;set;}
            /// <summary>
            /// Same conversion as TextActivityStart, applied to SentTime.
            /// </summary>
            public string TextSentTime
            {
                get
                {
                    Int64 tick = SentTime * 10000L * 1000L;
                    DateTime d = new DateTime(tick);
                    d = d.AddYears(1969);
                    string t = d.Hour + ":" + d.Minute + ":" + d.Second + " " + d.Day + "/" + d.Month + "/" + d.Year;

                    return t;
                }
            }

            public int Received {get;set;}
            public int ReceivedTime{get;set;}
            /// <summary>
            /// Same conversion as TextActivityStart, applied to ReceivedTime.
            /// </summary>
            public string TextReceivedTime
            {
                get
                {
                    Int64 tick = ReceivedTime * 10000L * 1000L;
                    DateTime d = new DateTime(tick);
                    d = d.AddYears(1969);
                    string t = d.Hour + ":" + d.Minute + ":" + d.Second + " " + d.Day + "/" + d.Month + "/" + d.Year;

                    return t;
                }
            }


            public ServerConnection()
            {
                Type = (int)CONNECTION_TYPE.CONNECTION_UNDEFINED;
           }

            /// <summary>
            /// Every listed element and both attributes are required. The first missing or
            /// unparsable one shows a message box and returns false, leaving the fields parsed
            /// before it already set.
            /// </summary>
            public virtual bool FromXML(XmlElement root)
            {
                try
                {
                    Id = int.Parse(root.Attributes["id"].Value);
                    Type = int.Parse(root.Attributes["type"].Value);

                    Device = root.GetElementsByTagName("device")[0].InnerText;
                    Address = root.GetElementsByTagName("address")[0].InnerText;
                    Module = root.GetElementsByTagName("module")[0].InnerText;

                    Activity = root.GetElementsByTagName("activity")[0].InnerText;
                    ActivityStage = root.GetElementsByTagName("activitystage")[0].InnerText;

                    ActivityStart = int.Parse(root.GetElementsByTagName("activitystart")[0].InnerText);

                    CreateTime = int.Parse(root.GetElementsByTagName("createtime")[0].InnerText);
                
                    Sent = int.Parse(root.GetElementsByTagName("sent")[0].InnerText);
                    SentTime = int.Parse(root.GetElementsByTagName("senttime")[0].InnerText);

                    Received = int.Parse(root.GetElementsByTagName("received")[0].InnerText);
                    ReceivedTime = int.Parse(root.GetElementsByTagName("receivedtime")[0].InnerText);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message,"ServerConnection.FromXML");
                    return false;
                }
                
                return true;
            }

            /// <summary>
            /// Always returns an empty string; connections are only read, never sent.
            /// </summary>
            public virtual string ToXMLString()
            {
                string Out = "";

                return Out;
            }
        }

        /// <summary>
        /// Connection to a field device, with serial, device, client and channel type codes, and
        /// Text properties that turn the codes into display names.
        /// </summary>
        public class ServerDeviceConnection : ServerConnection
        {
            public int ClientType;
            public int ChannelType;

            public int Serial { get; set; }
            public int DeviceType { get; set; }
            /// <summary>
            /// A fixed table of device type codes to names. Codes with no case, such as 8 or 52,
            /// get the default text.
            /// </summary>
            public string TextDeviceType
            {
                get
                {
                    switch (DeviceType)
                    {
                        case 1:
                            return "Мираж T4";

                        case 2:
                            return "Мираж С4";

                        case 3:
                            return "Мираж M8";

                        case 4:
                            return "Мираж GSM-S (ВЭРС24)";

                        case 5:
                            return "Мираж GSM-T (ВЭРС1)";

                        case 6:
                            return "6";

                        case 7:
                            return "Панель КП-08";

                        case 9:
                            return "СТМ";

                        case 10:
                            return "СМКУ";

                        case 11:
                            return "Мираж УСПД";

                        case 12:
                            return "ОТК";

                        case 13:
                            return "DTMF Reciever";

                        case 14:
                            return "Панель КП-08-1";

                        case 15:
                            return "Панель КП-08-2";

                        case 16:
                            return "Линейный концентратор";

                        case 17:
                            return "Система \"Сибирь-100\"";
                            
                        case 18:
                            return "Сотовый терминал CDMA (Flying)";

                        case 19:
                            return "Сотовый терминал GSM (TR800)";

                        case 20:
                            return "Сотовый терминал GSM (SIM300)";

                        case 21:
                            return "Радио-модуль";

                        case 22:
                            return "Конвертор протоколов \"Стрелец\"";

                        case 23:
                            return "Система телемеханики \"Водозабор\"";

                        case 24:
                            return "Мираж-CDMA-M8";

                        case 25:
                            return "Мираж-HDD";

                        case 26:
                            return "Сотовый терминал GSM (TM2)";

                        case 27:
                            return "АСКУЭ (GSM)";

                        case 28:
                            return "Отладочная плата ARM";

                        case 29:
                            return "СТМ (модуль ОЕМ)";

                        case 30:
                            return "Ethernet (модуль ОЕМ)";

                        case 31:
                            return "Сотовый терминал Sibir-CDMA (WM6615)"; 

                        case 32:
                            return "Мираж-GSM-A4";

                        case 33:
                            return "СМКУ-02 (Универсал)";

                        case 34:
                            return "Light Device";

                        case 35:
                            return "СМКУ-02 (Профессионал)";

                        case 36:
                            return "СТМ-02 (пультовая часть)";

                        case 37:
                            return "Мираж-GSM-M8-02";

                        case 38:
                            return "Мираж-GSM-M4-02";

                        case 39:
                            return "Мираж-KD-01";

                        case 40:
                            return "Мираж-CDMA-M8-02";

                        case 41:
                            return "Мираж-CDMA-M4-02";

                        case 42:
                            return "Сибирь \"Терминал GSM (Wismo218)\"";

                        case 43:
                            return "Мираж-GSM-T4-02";   
                            
                        case 44:
                            return "Мираж-CDMA-T4-02"; 

                        case 45:
                            return "Транскодер"; 

                        case 46:
                            return "Мираж-GSM-M4-03";

                        case 47:
                            return "Мираж-KTS-01";
                            
                        case 48:
                            return "Мираж-GSM-A4-03";

                        case 49:
                            return "Мираж-КД-02";

                        case 50:
                            return "Мираж-SD-02";

                        case 51:
                            return "Мираж-GSM-M8-03";

                        case 53:
                            return "ККП-04";

                        case 101:
                            return "Мираж-GSM-L4";


                        default:
                            return "Не определенно";
                    }
                } }

            /// <summary>
            /// Labels each CLIENT_TYPE member, including the RMI and PG clients that
            /// _ConnectionLost tells apart.
            /// </summary>
            public string TextClientType
            {
                get 
                {
                        switch (ClientType)
                        {
                            case (int)CLIENT_TYPE.CT_UNKNOWN:
                                return "Неизвестно";

                            case (int)CLIENT_TYPE.CT_CDMA:
                                return "Модуль CDMA";

                            case (int)CLIENT_TYPE.CT_GSM:
                                return "Модуль GSM";

                            case (int)CLIENT_TYPE.CT_MIRAGE:
                                return "ПЦН Мираж";

                            case (int)CLIENT_TYPE.CT_SIBIRE:
                                return "ПЦН Сибирь";

                            case (int)CLIENT_TYPE.CT_CONFIGURATOR:
                                return "Конфигуратор Мираж";

                            case (int)CLIENT_TYPE.CT_SIBIRE_CONFIGURATOR:
                                return "Конфигуратор Сибирь";

                            case (int)CLIENT_TYPE.CT_ETHER:
                                return "Модуль Ethernet";

                            case (int)CLIENT_TYPE.CT_STM:
                                return "Модуль STM";

                            case (int)CLIENT_TYPE.CT_GSM1:
                                return "Модуль GSM1";

                            case (int)CLIENT_TYPE.CT_GSM2:
                                return "Модуль GSM2";

                            case (int)CLIENT_TYPE.CT_CDMA1:
                                return "Модуль CDMA1";

                            case (int)CLIENT_TYPE.CT_CDMA2:
                                return "Модуль CDMA2";

                            case (int)CLIENT_TYPE.CT_USB:
                                return "Модуль USB";

                            case (int)CLIENT_TYPE.CT_RMI:
                                return "Клиент RMI";

                            case (int)CLIENT_TYPE.CT_PG:
                                return "Клиент PG";


                            default:
                                return "Не известно";
                        }
                    }
            }

            public int Network { get; set; }

            /// <summary>
            /// Channel codes map to short labels, and both the undefined member and any other value
            /// give the same Russian word.
            /// </summary>
            public string TextChannelType
            {
                get
                {
                        switch (ChannelType)
                        {
                            case (int)CHANNEL_TYPE.SCT_UNDEFINED:
                                return "неопределен";

                            case (int)CHANNEL_TYPE.SCT_GSM_SMS:
                                return "SMS";

                            case (int)CHANNEL_TYPE.SCT_GSM_DATA:
                                return "DATA";

                            case (int)CHANNEL_TYPE.SCT_MI:
                                return "MI (GPRS)";

                            case (int)CHANNEL_TYPE.SCT_ETHERNET:
                                return "Ethernet";

                            case (int)CHANNEL_TYPE.SCT_STM:
                                return "STM (ГТС)";

                            case (int)CHANNEL_TYPE.SCT_GSM_VOICE:
                                return "VOICE";

                            case (int)CHANNEL_TYPE.LCFG_CHANNEL:
                                return "LCFG (локально)";

                            default:
                                return "неопределен";
                        }
                }

            }

            public string Firmware { get; set; }
            

            public ServerDeviceConnection()
            {
                Type = (int)CONNECTION_TYPE.CONNECTION_DEVICE;
            }

            /// <summary>
            /// Declared virtual, not override, so it hides the base method: a call through a
            /// ServerConnection reference runs only the base parse. GetConnectionsList calls it
            /// through a ServerDeviceConnection variable, so the base parse runs first and then
            /// these six required elements.
            /// </summary>
            public virtual bool FromXML(XmlElement root)
            {
                if (!base.FromXML(root))
                    return false;

                try
                {
                    Serial = int.Parse(root.GetElementsByTagName("serial")[0].InnerText);
                    DeviceType = int.Parse(root.GetElementsByTagName("devicetype")[0].InnerText);
                    ClientType = int.Parse(root.GetElementsByTagName("clienttype")[0].InnerText);
                    Network = int.Parse(root.GetElementsByTagName("network")[0].InnerText);
                    ChannelType = int.Parse(root.GetElementsByTagName("channel")[0].InnerText);
                    Firmware = root.GetElementsByTagName("firmware")[0].InnerText;
                }

                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message,"ServerDeviceConnection.FromXML");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Connection from client software, with its version and user.
        /// </summary>
        public class ServerClientConnection : ServerConnection
        {
            public int ClientType { get; set; }
            /// <summary>
            /// CT_UNKNOWN must differ from 1, or the two case labels would clash at compile time.
            /// </summary>
            public string TextClientType
            {
                get
                {
                        switch (ClientType)
                        {
                            case (int)CLIENT_TYPE.CT_UNKNOWN:
                                return "Пробный сервисный модуль";

                            case 1:
                                return "Монитор";

                            default:
                                return "не известный клиент";
                        }
                    
                }
            }

            public string Version { get; set; }
            public string User { get; set; }

            public ServerClientConnection()
            {
                Type = (int)CONNECTION_TYPE.CONNECTION_CLIENT;
            }

            /// <summary>
            /// A true override, so base fields are parsed first; any failure there stops the method
            /// before software, clienttype and user are read.
            /// </summary>
            public override bool FromXML(XmlElement root)
            {
                if (!base.FromXML(root))
                    return false;

                try
                {
                    Version = root.GetElementsByTagName("software")[0].InnerText;
                    ClientType = int.Parse(root.GetElementsByTagName("clienttype")[0].InnerText);
                    User = root.GetElementsByTagName("user")[0].InnerText;

                }

                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message,"ServerClientConnection.FromXML");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Adds no fields. Its Type stays the base constructor's undefined value until FromXML sets
        /// it from the XML.
        /// </summary>
        public class ServerPGConnection : ServerConnection
        {


            public ServerPGConnection()
            {

            }
        }

        /// <summary>
        /// The buffer mirrors the declared layout: id at 0, Sent at 4, SentTime at 8, Received at
        /// 16, ReceivedTime at 20, 28 bytes in all. Output slots are zeroed before the call so
        /// unwritten fields read as 0.
        /// </summary>
        public int GetConnectionStats(UInt32 ConnectionId, ref UInt32 Sent, ref UInt64 SentTime, ref UInt32 Received, ref UInt64 ReceivedTime)
        {
            byte[] Buffer = new byte[28];

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ConnectionId);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);
                BufferOffs = PutLONGLONG(ref Buffer, BufferOffs, 0);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);
                BufferOffs = PutLONGLONG(ref Buffer, BufferOffs, 0);

                ServerRMI._Call("GetConnectionStats", ref Buffer[0], Buffer.Length);

                // Reading restarts at 4, past the id, and the four outputs are read in the same
                // order as declared.
                BufferOffs = 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref Sent);
                BufferOffs = GetLONGLONG(ref Buffer, BufferOffs, ref SentTime);

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref Received);
                BufferOffs = GetLONGLONG(ref Buffer, BufferOffs, ref ReceivedTime);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }



        /// <summary>
        /// Sends the XML parameters as a string and returns the DWORD found at byte 8. Errors come
        /// back negated, while the id is cast from UInt32, so an id above int.MaxValue would also
        /// be negative.
        /// </summary>
        public int CreateDevice(string Params)
        {
            byte[] Buffer = new byte[3 * 8];

            UInt32 DevId = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Params);

                ServerRMI._Call("CreateDevice", ref Buffer[0], Buffer.Length);

                // The result comes after the length at 0 and pointer at 4, so it sits at 8, not at
                // the offset PutString returned.
                BufferOffs = 4 * 2;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref DevId);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)DevId;
        }

        /// <summary>
        /// Same 12-byte layout and return rules as CreateDevice: name length at 0, pointer at 4,
        /// result at 8.
        /// </summary>
        public int StartDevice(string Name)
        {
            byte[] Buffer = new byte[3 * 4];

            UInt32 DevId = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Name);

                ServerRMI._Call("StartDevice", ref Buffer[0], Buffer.Length);

                BufferOffs = 2 * 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref DevId);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)DevId;
        }

        /// <summary>
        /// Identical to StartDevice apart from the method name.
        /// </summary>
        public int StopDevice(string Name)
        {
            byte[] Buffer = new byte[3 * 4];

            UInt32 DevId = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Name);

                ServerRMI._Call("StopDevice", ref Buffer[0], Buffer.Length);

                BufferOffs = 2 * 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref DevId);
            
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)DevId;
        }

        /// <summary>
        /// Identical to StartDevice apart from the method name.
        /// </summary>
        public int DeleteDevice(string Name)
        {
            byte[] Buffer = new byte[3 * 4];

            UInt32 DevId = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Name);

                ServerRMI._Call("DeleteDevice", ref Buffer[0], Buffer.Length);

                BufferOffs = 2 * 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref DevId);
 
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)DevId;
        }

        /// <summary>
        /// Same layout as CreateDevice, with the configuration XML as the string.
        /// </summary>
        public int ConfigDevice(string Params)
        {
            byte[] Buffer = new byte[3 * 4];

            UInt32 DevId = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Params);

                ServerRMI._Call("ConfigDevice", ref Buffer[0], Buffer.Length);

                BufferOffs = 2 * 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref DevId);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)DevId;
        }


        /// <summary>
        /// Trace: PutString puts the length at 0 and pointer at 4 and returns 8; both outputs at 8
        /// and 12 are zeroed. After the call the cookie is read from 8 into the caller's variable
        /// and the second DWORD from 12 is returned.
        /// </summary>
        public int ConnectModule(string ModuleName, ref UInt32 ModuleCookie)
        {
            byte[] Buffer = new byte[2 * 4 + 8];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, ModuleName);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);

                ServerRMI._Call("ConnectModule", ref Buffer[0], Buffer.Length);

                BufferOffs = 2 * 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie);
                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie2);

            }
            catch (Exception ex)
            {
                // This wrapper and the ones below return the MSRV codes unnegated on exceptions,
                // unlike the methods above, so callers cannot use the sign alone to spot a
                // failure.
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }

        /// <summary>
        /// Cookie at 0, output zeroed at 4 and read back from 4 as the return value.
        /// </summary>
        public int DisconnectModule(UInt32 ModuleCookie)
        {
            byte[] Buffer = new byte[2 * 4];

            UInt32 ModuleCookie2 = 0;

            try
            {

                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ModuleCookie);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);

                ServerRMI._Call("DisconnectModule", ref Buffer[0], Buffer.Length);

                BufferOffs = 4;
                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie2);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }


        /// <summary>
        /// Buffer of 22 bytes: cookie 0, id 4, bytes 8 and 9, vector length 10 and native copy
        /// pointer 14, output zeroed at 18. PutVector returns 18, the offset of that output, which
        /// is read back after the call as 4 * 4 + 2.
        /// </summary>
        public int UsedConnectionSend(UInt32 ModuleCookie,UInt32 ConnectionId,byte RequestType,byte SubPacket,byte[] Data)
        {
            byte[] Buffer = new byte[2 * 4 + 2 * 1 + 8 + 4];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ModuleCookie);
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ConnectionId);

                BufferOffs = PutByte(ref Buffer, BufferOffs, RequestType);
                BufferOffs = PutByte(ref Buffer, BufferOffs, SubPacket);

                BufferOffs = PutVector(ref Buffer, BufferOffs + 4, BufferOffs, Data);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);

                ServerRMI._Call("UsedConnectionSend", ref Buffer[0], Buffer.Length);

                BufferOffs = 4 * 4 + 2;
                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie2);
                
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }

        /// <summary>
        /// Like UsedConnectionSend with a third byte, which shifts everything after it by one:
        /// vector length 11, pointer 15, output read at 4 * 4 + 3 = 19, 23 bytes in all.
        /// </summary>
        public int UsedConnectionCmd(UInt32 ModuleCookie, UInt32 ConnectionId, byte RequestType, byte Address, byte Command, byte[] Data)
        {
            byte[] Buffer = new byte[2 * 4 + 3 * 1 + 8 + 4];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ModuleCookie);
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ConnectionId);

                BufferOffs = PutByte(ref Buffer, BufferOffs, RequestType);
                BufferOffs = PutByte(ref Buffer, BufferOffs, Address);
                BufferOffs = PutByte(ref Buffer, BufferOffs, Command);

                BufferOffs = PutVector(ref Buffer, BufferOffs + 4, BufferOffs, Data);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);

                ServerRMI._Call("UsedConnectionCmd", ref Buffer[0], Buffer.Length);

                BufferOffs = 4 * 4 + 3;
                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie2);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }

        /// <summary>
        /// Trace: cookie 0 and id 4 are inputs, and the two bytes at 8 and 9 plus the vector slots
        /// at 10 and 14 are zeroed. The value 3000 goes at 18 and the result slot at 22. After the
        /// call GetVector takes its length from 10 and pointer from 14 and returns 18, and the +4
        /// skips the input at 18 to read the result at 22.
        /// </summary>
        public int UsedConnectionRead(UInt32 ModuleCookie, UInt32 ConnectionId, ref byte RequestType, ref byte SubPacket, ref byte[] Data)
        {
            byte[] Buffer = new byte[6 * 4 + 2 * 1];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ModuleCookie);
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ConnectionId);

                BufferOffs = PutByte(ref Buffer, BufferOffs, (byte)0);
                BufferOffs = PutByte(ref Buffer, BufferOffs, (byte)0);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, (int)0);
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, (int)0);

                // This input DWORD is fixed to 3000 for every read; callers cannot change it.
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 3000);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, (int)0);

                ServerRMI._Call("UsedConnectionRead", ref Buffer[0], Buffer.Length);

                BufferOffs = 2 * 4;

                BufferOffs = GetByte(ref Buffer, BufferOffs, ref RequestType);
                BufferOffs = GetByte(ref Buffer, BufferOffs, ref SubPacket);
                // Data gets a fresh array copied from the server's native block, replacing the
                // array the caller passed in.
                BufferOffs = GetVector(ref Buffer, BufferOffs + 4, BufferOffs, ref Data);

                BufferOffs = GetDWORD(ref Buffer, BufferOffs + 4, ref ModuleCookie2);


            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }

        /// <summary>
        /// Three inputs at 0, 4 and 8, result zeroed at 12 and read from 12.
        /// </summary>
        public int UsedConnectionRelease(UInt32 ModuleCookie, UInt32 ConnectionId, UInt32 Close)
        {
            byte[] Buffer = new byte[4 * 4];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ModuleCookie);
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ConnectionId);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, Close);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, (int)0);

                ServerRMI._Call("UsedConnectionRelease", ref Buffer[0], Buffer.Length);

                BufferOffs = 3 * 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie2);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }

        /// <summary>
        /// Activity goes to length 8 and pointer 12, Stage to length 16 and pointer 20, and the
        /// result is zeroed at 24, which is where the second PutString leaves the offset, and read
        /// back from 24.
        /// </summary>
        public int UsedConnectionSetActivity(UInt32 ModuleCookie, UInt32 ConnectionId, string Activity, string Stage)
        {
            byte[] Buffer = new byte[7 * 4];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ModuleCookie);
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ConnectionId);

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Activity);
                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Stage);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);

                ServerRMI._Call("UsedConnectionSetActivity", ref Buffer[0], Buffer.Length);

                BufferOffs = 6 * 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie2);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }

        /// <summary>
        /// Stage at length 8 and pointer 12, result at 16, 20 bytes in all.
        /// </summary>
        public int UsedConnectionSetActivityStage(UInt32 ModuleCookie, UInt32 ConnectionId, string Stage)
        {
            byte[] Buffer = new byte[5 * 4];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ModuleCookie);
                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ConnectionId);

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Stage);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);

                ServerRMI._Call("UsedConnectionSetActivityStage", ref Buffer[0], Buffer.Length);

                BufferOffs = 4 * 4;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie2);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }


        /// <summary>
        /// Trace over the 52-byte buffer: cookie 0, DeviceName 4/8, Address 12/16, Serial 20,
        /// Password 24/28, Tasks 32/36, CloseWhenFinish 40, then two zeroed outputs at 44 and 48.
        /// After the call ConnectionId is read from 44, which is 7 * 4 + 2 * 8, and the returned
        /// value from 48.
        /// </summary>
        public int ConnectToDevice(UInt32 ModuleCookie, string DeviceName, string Address, UInt32 Serial, string Password, string Tasks, UInt32 CloseWhenFinish,ref UInt32 ConnectionId)
        {
            byte[] Buffer = new byte[9 * 4 + 2 * 8];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, ModuleCookie);

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, DeviceName);
                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Address);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, Serial);

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Password);
                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, Tasks);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, (UInt32)CloseWhenFinish);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);

                BufferOffs = PutDWORD(ref Buffer, BufferOffs, 0);

                ServerRMI._Call("ConnectToDevice", ref Buffer[0], Buffer.Length);

                BufferOffs = 7 * 4 + 2 * 8;

                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ConnectionId);
                BufferOffs = GetDWORD(ref Buffer, BufferOffs, ref ModuleCookie2);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }


        /// <summary>
        /// Sends the login as a string with length at 0 and pointer at 4. There is no output, so
        /// success always returns 0 from the untouched ModuleCookie2.
        /// </summary>
        public int UserAdded(string UserLogin)
        {

            byte[] Buffer = new byte[8];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, UserLogin);

                ServerRMI._Call("UserAdded", ref Buffer[0], Buffer.Length);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }

        /// <summary>
        /// Same as UserAdded under the other method name.
        /// </summary>
        public int UserRemoved(string UserLogin)
        {

            byte[] Buffer = new byte[8];

            UInt32 ModuleCookie2 = 0;

            try
            {
                int BufferOffs = 0;

                BufferOffs = PutString(ref Buffer, BufferOffs + 4, BufferOffs, UserLogin);

                ServerRMI._Call("UserRemoved", ref Buffer[0], Buffer.Length);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)ModuleCookie2;
        }

        /// <summary>
        /// The outputs come in the order User at 0/4, Password at 8/12, Source at 16/20, not in the
        /// order of this method's parameters. Each string loses its last character, the terminator;
        /// an empty reply makes Remove(-1) throw and returns the unknown-error code.
        /// </summary>
        public int GetPostgre(ref string Source,ref string User,ref string Password)
        {
            byte[] Buffer = new byte[3 * 8 + 4];

            try
            {
                ServerRMI._Call("GetPostgre", ref Buffer[0], Buffer.Length);

                int BufferOffs = GetString(ref Buffer, 4, 0, ref User);

                // Strips the trailing '\0' that GetString keeps because the size counts the
                // terminator.
                User = User.Remove(User.Length - 1);

                BufferOffs = GetString(ref Buffer, BufferOffs + 4, BufferOffs, ref Password);

                Password = Password.Remove(Password.Length - 1);

                BufferOffs = GetString(ref Buffer, BufferOffs + 4, BufferOffs, ref Source);

                Source = Source.Remove(Source.Length - 1);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Turns six flag bytes starting at Offs into letters, in the fixed order n, e, w, s, i, c,
        /// for each byte equal to 1. Example: 01 00 01 00 00 01 gives "nwc". Any value other than 1
        /// counts as off.
        /// </summary>
        void GetLogString(byte[] In,int Offs,ref string Out)
        {
            Out = "";

            if (In[Offs + 0] == 0x01)
                Out += "n";

            if (In[Offs + 1] == 0x01)
                Out += "e";

            if (In[Offs + 2] == 0x01)
                Out += "w";

            if (In[Offs + 3] == 0x01)
                Out += "s";

            if (In[Offs + 4] == 0x01)
                Out += "i";

            if (In[Offs + 5] == 0x01)
                Out += "c";
        }

        /// <summary>
        /// The server's vector holds seven groups of six flag bytes, one group per output string in
        /// parameter order. A vector shorter than 42 bytes makes GetLogString index past its end,
        /// and the method returns the unknown-error code.
        /// </summary>
        public int GetSysLog(ref string slib, ref string device, ref string stream, ref string msrv, ref string rmi, ref string pgmsrv, ref string msrvpg)
        {
            byte[] Buffer = new byte[15 * 4];

            try
            {

                ServerRMI._Call("GetSysLog", ref Buffer[0], Buffer.Length);

                byte[] Log = new byte[0];

                // The vector's length is at 0 and its pointer at 4; the 60-byte buffer is larger
                // than the 12 bytes declared.
                GetVector(ref Buffer, 4, 0, ref Log);

                int Offs = 0;

                GetLogString(Log, Offs, ref slib);
                Offs += 6;

                GetLogString(Log, Offs, ref device);
                Offs += 6;

                GetLogString(Log, Offs, ref stream);
                Offs += 6;

                GetLogString(Log, Offs, ref msrv);
                Offs += 6;

                GetLogString(Log, Offs, ref rmi);
                Offs += 6;

                GetLogString(Log, Offs, ref pgmsrv);
                Offs += 6;

                GetLogString(Log, Offs, ref msrvpg);
                Offs += 6;

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Reverse of GetLogString: clears six bytes, then sets a byte to 1 for each of the letters
        /// n, e, w, s, i, c that appears anywhere in In. Order and repeats do not matter and other
        /// characters are ignored, so "cwn" and "nwc" both give 01 00 01 00 00 01. A null In
        /// throws.
        /// </summary>
        void PutLogString(string In, ref byte[] Out, int Offs)
        {
            for (int i = 0; i < 6; i++)
                Out[Offs + i] = 0x00;

            if (In.IndexOf('n') != -1)
                Out[Offs + 0] = 1;

            if (In.IndexOf('e') != -1)
                Out[Offs + 1] = 1;

            if (In.IndexOf('w') != -1)
                Out[Offs + 2] = 1;

            if (In.IndexOf('s') != -1)
                Out[Offs + 3] = 1;

            if (In.IndexOf('i') != -1)
                Out[Offs + 4] = 1;

            if (In.IndexOf('c') != -1)
                Out[Offs + 5] = 1;
        }

        /// <summary>
        /// Packs seven six-byte groups, 42 bytes in all, in the same component order GetSysLog
        /// reads, then sends them as one vector. The declared output DWORD at 8 is not read.
        /// </summary>
        public int SetSysLog(string slib, string device, string stream, string msrv, string rmi, string pgmsrv, string msrvpg)
        {
            byte[] Buffer = new byte[3 * 4];

            try
            {
                byte[] Log = new byte[6 * 7];

                int Offs = 0;

                PutLogString(slib, ref Log, Offs);
                Offs += 6;

                PutLogString(device, ref Log, Offs);
                Offs += 6;

                PutLogString(stream, ref Log, Offs);
                Offs += 6;

                PutLogString(msrv, ref Log, Offs);
                Offs += 6;

                PutLogString(rmi, ref Log, Offs);
                Offs += 6;

                PutLogString(pgmsrv, ref Log, Offs);
                Offs += 6;

                PutLogString(msrvpg, ref Log, Offs);
                Offs += 6;

                // The length goes to 0 and the native copy's pointer to 4 of the 12-byte buffer.
                PutVector(ref Buffer, 4, 0, Log);

                ServerRMI._Call("SetSysLog", ref Buffer[0], Buffer.Length);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Date comes through the output pair at 0/4 and keeps its terminator character, since it
        /// is not stripped as in GetPostgre; Size is the DWORD at 8. The fourth declared DWORD at
        /// 12 is not read.
        /// </summary>
        public int GetSysLogStats(ref string Date, ref UInt32 Size)
        {
            byte[] Buffer = new byte[4 * 4];

            try
            {
                ServerRMI._Call("GetSysLogStats", ref Buffer[0], Buffer.Length);

                int Offs = 0;

                Offs = GetString(ref Buffer, Offs + 4, Offs, ref Date);

                Offs = GetDWORD(ref Buffer, Offs, ref Size);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Success depends only on _Call not throwing; the output DWORD is not examined.
        /// </summary>
        public int CleanLog()
        {
            byte[] Buffer = new byte[4 * 4];

            try
            {
                ServerRMI._Call("CleanLog", ref Buffer[0], Buffer.Length);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Reads five of the six output DWORDs in declared order: Type, Hour, Min, Duration,
        /// Interval. The sixth, at 20, is ignored.
        /// </summary>
        public int GetRedial(ref UInt32 Type, ref UInt32 Hour,ref UInt32 Min,ref UInt32 Duration,ref UInt32 Interval)
        {
            byte[] Buffer = new byte[6 * 4];

            try
            {
                ServerRMI._Call("GetRedial", ref Buffer[0], Buffer.Length);

                int Offs = 0;

                Offs = GetDWORD(ref Buffer, Offs, ref Type);

                Offs = GetDWORD(ref Buffer, Offs, ref Hour);
                Offs = GetDWORD(ref Buffer, Offs, ref Min);

                Offs = GetDWORD(ref Buffer, Offs, ref Duration);
                Offs = GetDWORD(ref Buffer, Offs, ref Interval);

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Writes the five inputs at 0, 4, 8, 12 and 16, in the same order GetRedial reads them.
        /// The output at 20 stays unread, so only an exception signals failure.
        /// </summary>
        public int SetRedial(UInt32 Type, UInt32 Hour, UInt32 Min, UInt32 Duration, UInt32 Interval)
        {
            byte[] Buffer = new byte[6 * 4];

            try
            {
                int Offs = PutDWORD(ref Buffer, 0, Type);

                Offs = PutDWORD(ref Buffer, Offs, Hour);
                Offs = PutDWORD(ref Buffer, Offs, Min);

                Offs = PutDWORD(ref Buffer, Offs, Duration);
                Offs = PutDWORD(ref Buffer, Offs, Interval);

                ServerRMI._Call("SetRedial", ref Buffer[0], Buffer.Length);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Two of three output DWORDs are read, at 0 and 4; the third is ignored.
        /// </summary>
        public int GetTaskSteps(ref UInt32 CheckSerial, ref UInt32 CheckDateTime)
        {
            byte[] Buffer = new byte[3 * 4];

            try
            {
                ServerRMI._Call("GetTaskSteps", ref Buffer[0], Buffer.Length);

                int Offs = 0;
                Offs = GetDWORD(ref Buffer, Offs, ref CheckSerial);
                Offs = GetDWORD(ref Buffer, Offs, ref CheckDateTime);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Two inputs at 0 and 4; the output at 8 is not checked.
        /// </summary>
        public int SetTaskSteps(UInt32 CheckSerial, UInt32 CheckDateTime)
        {
            byte[] Buffer = new byte[3 * 4];

            try
            {
                int Offs = PutDWORD(ref Buffer, 0, CheckSerial);
                Offs = PutDWORD(ref Buffer, Offs, CheckDateTime);

                ServerRMI._Call("SetTaskSteps", ref Buffer[0], Buffer.Length);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }

            return (int)MSRV_ERROR.MSRV_ERROR_OK;
        }

        /// <summary>
        /// Sends 1 or 0 at byte 0. On success it returns the server's output DWORD from byte 4 as
        /// is, not the OK code, so its meaning depends on the server.
        /// </summary>
        public int SetNotifications(bool On)
        {
            byte[] Buffer = new byte[8];

            try
            {
                int Offs = 0;

                Offs = PutDWORD(ref Buffer, Offs, On ? (UInt32)1 : (UInt32)0);

                ServerRMI._Call("SetNotifications", ref Buffer[0], Buffer.Length);

                UInt32 tt = 0;

                GetDWORD(ref Buffer, 4, ref tt);

                // A UInt32 above int.MaxValue turns negative in this cast and falls in the same
                // range as the error codes returned on exceptions.
                return (int)tt;
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Same exchange as SetNotifications under the other method name: flag at 0, server's
        /// answer returned from 4.
        /// </summary>
        public int SetEventNotifications(bool On)
        {
            byte[] Buffer = new byte[8];

            try
            {
                int Offs = 0;

                Offs = PutDWORD(ref Buffer, Offs, On ? (UInt32)1 : (UInt32)0);

                ServerRMI._Call("SetEventNotifications", ref Buffer[0], Buffer.Length);

                UInt32 tt = 0;

                GetDWORD(ref Buffer, 4, ref tt);

                return (int)tt;
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                    return -(int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED;

                return -(int)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
            }
        }
    }
}
