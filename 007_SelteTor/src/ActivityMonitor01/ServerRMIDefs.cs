/*
 * Connects a WPF monitor to a remote server through the SLib library and exposes the server's
 * remote methods as ordinary C# calls. Init creates SLib, a listening TCP device and the Common
 * RMI interface. ConnectServer then opens a stream, an MSRV session and an RMI protocol on top of
 * them. Each wrapper method packs its arguments into a small byte buffer for ServerRMI._Call,
 * where strings and vectors travel as a size dword plus a 32-bit pointer to memory allocated
 * through SLib. Server callbacks arrive in _Invoke, lost connections in _ConnectionLost, and
 * nested classes turn the XML lists from EnumDevices and EnumConnections into device and
 * connection objects.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Xml;
using SLibDLLLib;
using SLIBSTRUCTDEFS;
using System.Diagnostics;

using Microsoft.Win32;

namespace ActivityMonitor01
    {
    // class ServerRMIDefs
    public class ServerRMIDefs : ITCPDeviceListener, IRMIReceiver
        {
        /// <summary>
        /// When false, _Invoke returns before it copies or touches the callback data. No
        /// notification, UseConnection or UsedConnectionLost callback then reaches the delegates.
        /// The flag is read outside invokelock on each call.
        /// </summary>
        public bool AcceptNotification = true;

        /// <summary>
        /// Serializes _ConnectionLost, so two lost-connection events cannot tear down the same
        /// protocol objects or both try to restart the program at once.
        /// </summary>
        private object PGClientLocker = new object();
        /// <summary>
        /// Serializes _Invoke, so only one server callback at a time copies, decodes and writes
        /// back its buffer and runs the delegates.
        /// </summary>
        private object invokelock = new object();

        // register code page 1251 (GetAString)
        static ServerRMIDefs()
            {
            // Without this registration Encoding.GetEncoding(1251) fails on runtimes that ship
            // only the core encodings. A static constructor runs it once, before the first
            // instance is created.
            Encoding.RegisterProvider( CodePagesEncodingProvider.Instance );
            }

          #region SLIB types

        /// <summary>
        /// Receives the text that _Invoke decodes for method index 4, the NotifyClient entry of the
        /// Common interface built in Init.
        /// </summary>
        public delegate void _OnNotification( [MarshalAs( UnmanagedType.LPWStr )] string Notification );

        /// <summary>
        /// Called by _Invoke for method index 13 (UseConnection). Its bool result is written back
        /// into the callback buffer as the Accept dword at offset 28: 1 for true, 0 for false.
        /// </summary>
        public delegate bool _OnUseConnection( UInt32 ModuleCookie, UInt32 ConnectionId, UInt32 Serial, [MarshalAs( UnmanagedType.LPWStr )] string Version, UInt32 BaseVersion, bool New, Int32 ConnectionType );

        /// <summary>
        /// Called by _Invoke for method index 18 (UsedConnectionLost), with the module cookie read
        /// at offset 0 and the connection id read at offset 4 of the callback buffer.
        /// </summary>
        public delegate void _OnUsedConnectionLost( UInt32 ModuleCookie, UInt32 ConnectionId );

        // server log event
        public class EventNotification
            {
            public DateTime Time { get; set; }
            public UInt32 ThreadId { get; set; }

            public String ObjectType { get; set; }
            public String EventType { get; set; }
            public String ObjectName { get; set; }

            public String Notification { get; set; }
            }

        public delegate void _OnEventNotification( EventNotification Notification );

          #endregion

        /// <summary>
        /// Created by Init. PutVector, PutString and every device, stream, protocol and router
        /// factory call in this class go through it, so Init must succeed before any of them is
        /// used.
        /// </summary>
        public ICSLIB01 SLib = null;

        // server srv
        public ITCPDevice           Server         = null;
        /// <summary>
        /// Listening device created by InitPGRouter. _IncomingConnection and _ConnectionLost
        /// compare their Device argument with it to tell local PG client traffic apart from the
        /// server link, which runs over the Server device.
        /// </summary>
        public ITCPDevice           PGClient       = null;
        /// <summary>
        /// Stream to the server, opened by ConnectServer on the Server device. Its handle carries
        /// the MSRV session stored in ServerMSRV.
        /// </summary>
        public ITCPStream           ServerStream   = null;
        /// <summary>
        /// MSRV session over ServerStream. ConnectServer connects it with the caller's password and
        /// sends client type 14 before the RMI protocol is layered on top.
        /// </summary>
        public IMSRVProto           ServerMSRV     = null;
        /// <summary>
        /// RMI protocol bound to ServerMSRV and ServerInterface, and every wrapper method calls
        /// _Call on it. Until ConnectServer succeeds it is null, so a wrapper's call throws
        /// NullReferenceException, which the wrapper's catch turns into its generic error code (-1
        /// or 1).
        /// </summary>
        public IRMIProto            ServerRMI      = null;
        /// <summary>
        /// The Common interface built by Init. The order in which its methods are created fixes the
        /// method indices that _Invoke switches on.
        /// </summary>
        public IRMIInterface        ServerInterface = null;
        /// <summary>
        /// Saved by ConnectServer and passed, together with ServerAddress, to each PG-MSRV router
        /// that _IncomingConnection creates. ConnectServer must therefore run before local PG
        /// clients connect.
        /// </summary>
        public int                  ServerPort     = 0;
        public string               ServerAddress  = "";

        /// <summary>
        /// Filled from the server's reply by GetVersion. Authorize sends its own arguments, whose
        /// names shadow these fields, not the values stored here.
        /// </summary>
        public UInt16               Version_Major  = 0;
        public UInt16               Version_Minor  = 0;
        public UInt16               Version_Build  = 0;

        public _OnNotification      OnNotification    = null;
        public _OnUseConnection     OnUseConnection   = null;
        public _OnUsedConnectionLost OnUsedConnectionLost = null;
        public _OnEventNotification OnEventNotification = null;

		public System.Windows.Window Main;

        public bool ServerLost = false;
        /// <summary>
        /// Set by _ConnectionLost when the link with client type 14, the RMI link made by
        /// ConnectServer, drops. Nothing in this class resets it.
        /// </summary>
        public bool RMILost = false;
        /// <summary>
        /// Set by _ConnectionLost when a PG connection drops, whether it is seen through an MSRV
        /// client type of 15 or on the PGClient device. Nothing in this class resets it.
        /// </summary>
        public bool PGLost = false;

          #region base put/get operations

        /// <summary>
        /// Each Put/Get helper writes or reads one value at Offs and returns the offset just past
        /// it, so calls chain as offs = PutX(ref buff, offs, v). Multi-byte values use
        /// BitConverter's native byte order, and an offset past the buffer end throws, which the
        /// wrappers' catch blocks turn into their error code.
        /// </summary>
        public int PutByte( ref byte [] OutStruct, int Offs, byte Value )
            {
            OutStruct[Offs] = Value;
            return Offs + 1;
            }

        public int GetByte( ref byte [] InStruct, int Offs, ref byte Value )
            {
            Value = InStruct[Offs];
            return Offs + 1;
            }

        /// <summary>
        /// Copies the two bytes of Value: PutWORD at offset 6 fills bytes 6 and 7 and returns 8,
        /// the offset for the next field.
        /// </summary>
        public int PutWORD( ref byte [] OutStruct, int Offs, UInt16 Value )
            {
            Array.Copy( BitConverter.GetBytes( Value ), 0, OutStruct, Offs, 2 );
            return Offs + 2;
            }

        public int GetWORD( ref byte [] InStruct, int Offs, ref UInt16 Value )
            {
            Value = BitConverter.ToUInt16( InStruct, Offs );
            return Offs + 2;
            }

        public int PutDWORD( ref byte [] OutStruct, int Offs, UInt32 Value )
            {
            Array.Copy( BitConverter.GetBytes( Value ), 0, OutStruct, Offs, 4 );
            return Offs + 4;
            }

        public int GetDWORD( ref byte [] InStruct, int Offs, ref UInt32 Value )
            {
            Value = BitConverter.ToUInt32( InStruct, Offs );
            return Offs + 4;
            }

        /// <summary>
        /// Eight bytes wide. GetConnectionStats uses this width for its SentTime and ReceivedTime
        /// fields, which the Common interface declares with width code 3.
        /// </summary>
        public int PutLONGLONG( ref byte [] OutStruct, int Offs, UInt64 Value )
            {
            Array.Copy( BitConverter.GetBytes( Value ), 0, OutStruct, Offs, 8 );
            return Offs + 8;
            }

        public int GetLONGLONG( ref byte [] InStruct, int Offs, ref UInt64 Value )
            {
            Value = BitConverter.ToUInt64( InStruct, Offs );
            return Offs + 8;
            }

        public int PutFLOAT( ref byte [] OutStruct, int Offs, float Value )
            {
            Array.Copy( BitConverter.GetBytes( Value ), 0, OutStruct, Offs, 4 );
            return Offs + 4;
            }

        public int GetFLOAT( ref byte [] InStruct, int Offs, ref float Value )
            {
            Value = BitConverter.ToSingle( InStruct, Offs );
            return Offs + 4;
            }

        public int PutDOUBLE( ref byte [] OutStruct, int Offs, double Value )
            {
            Array.Copy( BitConverter.GetBytes( Value ), 0, OutStruct, Offs, 8 );
            return Offs + 8;
            }

        public int GetDouble( ref byte [] InStruct, int Offs, ref double Value )
            {
            Value = BitConverter.ToDouble( InStruct, Offs );
            return Offs + 8;
            }

        /// <summary>
        /// Writes a byte array as two dwords: its length at SizeOffs and, at Offs, a 32-bit pointer
        /// to a copy held in memory allocated through SLib. Wrappers pass offs + 4 as Offs and offs
        /// as SizeOffs, so the size comes first and the returned Offs + 4 lands just after the
        /// pointer. Example: at offs 10, the size goes to 10, the pointer to 14, and 18 is
        /// returned.
        /// </summary>
        public int PutVector( ref byte [] OutStruct, int Offs, int SizeOffs, byte [] Vector )
            {
            PutDWORD( ref OutStruct, SizeOffs, (UInt32)Vector.Length );

            UInt32 Ptr;
            SLib._AllocMemory( (UInt32)Vector.Length, out Ptr );
            // An empty vector still gets an allocation and a pointer, but _SetMemory is skipped,
            // because Vector[0] does not exist and taking its reference would throw.
            if ( Vector.Length > 0 )
                SLib._SetMemory( Ptr, ref Vector[0], 0, (UInt32)Vector.Length );

            PutDWORD( ref OutStruct, Offs, Ptr );

            return Offs + 4;
            }

        //
        // Vector ссылается на новый массив
        //
        public int GetVector( ref byte [] InStruct, int Offs, int SizeOffs, ref byte [] Vector )
            {
            // Reads the size at SizeOffs and the pointer at Offs, then copies Size bytes from that
            // native address into a new array, replacing whatever Vector referenced. Like
            // PutVector, it returns Offs + 4, which skips only the pointer dword.
            UInt32 Size = 0;
            GetDWORD( ref InStruct, SizeOffs, ref Size );
            UInt32 Ptr = 0;
            GetDWORD( ref InStruct, Offs, ref Ptr );

            Vector = new byte[Size];

            Marshal.Copy( new IntPtr( Ptr ), Vector, 0, (int)Size );

            return Offs + 4;
            }

        /// <summary>
        /// Encodes Str as UTF-16 and appends a two-byte terminator that the size field counts: "ab"
        /// gives 4 bytes of text and a size of 6. The native copy is laid out like PutVector's,
        /// with the size at SizeOffs and the pointer at Offs. A null Str makes GetBytes throw, and
        /// the calling wrapper reports that as its generic error.
        /// </summary>
        public int PutString( ref byte [] OutStruct, int Offs, int SizeOffs, string Str )
            {
            byte [] Str_b = Encoding.Unicode.GetBytes( Str );

            PutDWORD( ref OutStruct, SizeOffs, (UInt32)(Str_b.Length + 2) );

            UInt32 Ptr;
            SLib._AllocMemory( (UInt32)Str_b.Length + 2, out Ptr );
            // Skipped for an empty string, whose allocation then holds only the terminator written
            // below, with a size of 2.
            if ( Str_b.Length > 0 )
                SLib._SetMemory( Ptr, ref Str_b[0], 0, (UInt32)Str_b.Length );

            byte [] zero = new byte[2];
            zero[0] = 0;
            zero[1] = 0;
            // Writes the terminator right after the text, at byte offset Str_b.Length of the
            // allocation: 4 for "ab".
            SLib._SetMemory( Ptr, ref zero[0], (UInt32)Str_b.Length, 2 );

            PutDWORD( ref OutStruct, Offs, Ptr );

            return Offs + 4;
            }

        //
        // Str = ""
        //
        public int GetString( ref byte [] InStruct, int Offs, int SizeOffs, ref string Str )
            {
            // A zero size means an empty string, and the pointer dword is not read at all.
            // Otherwise the decoded value includes the terminator, so callers such as
            // GetDeviceList and GetPostgre drop its last char.
            UInt32 Size = 0;
            GetDWORD( ref InStruct, SizeOffs, ref Size );
            if ( Size == 0 )
                {
                Str = ""; // пустая строка
                return Offs + 4;
                }

            UInt32 Ptr = 0;
            GetDWORD( ref InStruct, Offs, ref Ptr );

            byte [] tmp = new byte[Size];

            Marshal.Copy( new IntPtr( Ptr ), tmp, 0, (int)Size );
            // the string keeps its terminating null, as in GetAString
            Str = Encoding.Unicode.GetString( tmp, 0, (int)Size );

            return Offs + 4;
            }

        //
        // Str = ""
        //
        public int GetAString( ref byte [] InStruct, int Offs, int SizeOffs, ref string Str )
            {

            // Same layout and zero-size rule as GetString, but the bytes are decoded as code page
            // 1251, one byte per char. The terminator counted in Size therefore also ends up as
            // the last char, which GetConnectionsList removes.
            UInt32 Size = 0;
            GetDWORD( ref InStruct, SizeOffs, ref Size );
            if ( Size == 0 )
                {
                Str = ""; // пустая строка
                return Offs + 4;
                }

            UInt32 Ptr = 0;
            GetDWORD( ref InStruct, Offs, ref Ptr );

            byte [] tmp = new byte[Size];

            // A failed copy is swallowed and leaves tmp all zero, which then decodes into Size NUL
            // chars instead of raising an exception.
            try
                {
                Marshal.Copy( new IntPtr( Ptr ), tmp, 0, (int)Size );
                }
            catch ( Exception )
                {
                }

            // A failed decode is also swallowed, and Str then keeps the value it had on entry.
            try
                {
                Str = Encoding.GetEncoding( 1251 ).GetString( tmp, 0, (int)Size );
                }
            catch ( Exception )
                {
                }

            return Offs + 4;
            }

          #endregion

          #region SLIB interface

        public bool Init( ISLIBEventLogger Logger )
            {
            // Each stage shows its own message box and returns false, leaving the fields set so
            // far in place. A false result means the interface is not ready for ConnectServer.
            try
                {
                SLib = new CSLIB01();
                }
            catch ( Exception )
                {
                System.Windows.MessageBox.Show( "Не удалось инициализировать SLIB" );
                return false;
                }

            try
                {
                // The logger is attached before the Server device is created. The device gets this
                // object as its ITCPDeviceListener, so its connection events arrive in
                // _IncomingConnection and _ConnectionLost.
                SLib._SetEventLogger( Logger );
                SLib._CreateTCPDevice( "<config><name>Server</name></config>", this, 0, out Server );
                }
            catch ( Exception )
                {
                System.Windows.MessageBox.Show( "Не удалось инициализировать сетевое подключение" );
                return false;
                }

            IRMIMethod method;
            int param;

            try
                {
                // The zero-based order of creation is each method's index. NotifyClient, created
                // fifth, is index 4, UseConnection is 13 and UsedConnectionLost is 18; these are
                // the cases _Invoke handles. Inserting or removing a method above them shifts
                // those numbers.
                SLib._CreateRMIInterface( "Common", out ServerInterface );
                // Parameters are listed in the order the matching wrapper lays them out in its
                // buffer. A scalar's first argument matches its width there (0 byte, 1 word, 2
                // dword, 3 longlong). Its last two arguments are 1,0 for request fields and 0,1
                // for fields read back after the call.
                ServerInterface._CreateMethod( "GetVersion", out method );
                method._AddScalarParam( 1, 0, 1, out param );
                method._AddScalarParam( 1, 0, 1, out param );
                method._AddScalarParam( 1, 0, 1, out param );

                ServerInterface._CreateMethod( "Authorize", out method );
                method._AddScalarParam( 1, 1, 0, out param );
                method._AddScalarParam( 1, 1, 0, out param );
                method._AddScalarParam( 1, 1, 0, out param );
                method._AddScalarParam( 1, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                // A vector's first argument is the index of the scalar that carries its size. Here
                // it is 4, the dword that PutString writes at offset 8, just before User's pointer
                // at 12.
                method._AddVectorParam( 4, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 6, 1, 0, out param );

                ServerInterface._CreateMethod( "EnumDevices", out method );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddVectorParam( 0, 0, 1, out param );

                ServerInterface._CreateMethod( "EnumConnections", out method );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddVectorParam( 0, 0, 1, out param );

                ServerInterface._CreateMethod( "NotifyClient", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                // NotifyClient is sent by the server to this client. _Invoke case 4 reads this
                // size at offset 0 and the text pointer at offset 4.
                method._AddVectorParam( 0, 1, 0, out param );

                ServerInterface._CreateMethod( "GetConnectionStats", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                // Width code 3 marks the eight-byte time fields that GetConnectionStats reads with
                // GetLONGLONG at offsets 8 and 20.
                method._AddScalarParam( 3, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 3, 0, 1, out param );

                ServerInterface._CreateMethod( "CreateDevice", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "StartDevice", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "StopDevice", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "DeleteDevice", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "ConfigDevice", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "ConnectModule", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "DisconnectModule", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                // UseConnection also arrives from the server, through _Invoke case 13. That case
                // reads these nine dwords at offsets 0 to 32 and writes the single output, index
                // 7, at offset 28.
                ServerInterface._CreateMethod( "UseConnection", out method                               );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 3, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 1, 0, out param );

                ServerInterface._CreateMethod( "UsedConnectionSend", out method                                );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                // Two byte-wide request fields, RequestType and SubPacket, sit unaligned at
                // offsets 8 and 9 of the UsedConnectionSend buffer. The data size therefore starts
                // at 10.
                method._AddScalarParam( 0, 1, 0, out param );
                method._AddScalarParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 4, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "UsedConnectionCmd", out method                             );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 0, 1, 0, out param );
                method._AddScalarParam( 0, 1, 0, out param );
                method._AddScalarParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 5, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "UsedConnectionRead", out method                               );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                // For UsedConnectionRead, the byte fields, the data size and the data vector are
                // outputs, while the dword at index 6 is an input. This matches the wrapper, which
                // sends 3000 in that slot and reads everything else back.
                method._AddScalarParam( 0, 0, 1, out param );
                method._AddScalarParam( 0, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddVectorParam( 4, 0, 1, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "UsedConnectionRelease", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                // Declared at index 18 so the server's UsedConnectionLost callback lines up with
                // _Invoke case 18, which fills this reply dword at offset 8.
                ServerInterface._CreateMethod( "UsedConnectionLost", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "UsedConnectionSetActivity", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 4, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "UsedConnectionSetActivityStage", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "ConnectToDevice", out method                               );
                // ConnectToDevice pairs four string vectors with the size scalars just before
                // them, at indices 1, 3, 6 and 8. ConnectionId and Error come back as the last two
                // dwords.
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 1, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 3, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 6, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 8, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "UserAdded", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );

                ServerInterface._CreateMethod( "UserRemoved", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );

                ServerInterface._CreateMethod( "GetPostgre", out method                                );
                // GetPostgre is all output: three strings, each a size and pointer pair, followed
                // by one dword that the wrapper does not read.
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddVectorParam( 0, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddVectorParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddVectorParam( 4, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "NewImmediateTask", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "SetNotifications", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "SetEventNotifications", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                // The four transfer methods share a file cookie. BeginFirmwareTransfer returns it,
                // and FirmwareTransfer, EndFirmwareTransfer and CancelFirmwareTransfer each take
                // it as their first dword.
                ServerInterface._CreateMethod( "BeginFirmwareTransfer", out method                             );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "FirmwareTransfer", out method                              );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 3, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "EndFirmwareTransfer", out method                               );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "CancelFirmwareTransfer", out method                            );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "RemoveFirmware", out method                             );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                // server log
                ServerInterface._CreateMethod( "GetSysLog", out method );
                // GetSysLog returns one vector, which the wrapper expects to hold 42 flag bytes:
                // six for each of seven log objects.
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddVectorParam( 0, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "SetSysLog", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "GetSysLogStats", out method );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddVectorParam( 0, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "CleanLog", out method );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "SetMonitorLog", out method );
                // SetMonitorLog takes the same 42-byte flag vector as SetSysLog and returns one
                // dword.
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddVectorParam( 0, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                // redial and task steps
                ServerInterface._CreateMethod( "GetRedial", out method );
                // GetRedial returns five settings and a trailing dword. SetRedial below takes the
                // same five settings as inputs.
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "SetRedial", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "GetTaskSteps", out method );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                method._AddScalarParam( 2, 0, 1, out param );

                ServerInterface._CreateMethod( "SetTaskSteps", out method );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 1, 0, out param );
                method._AddScalarParam( 2, 0, 1, out param );
                }
                catch ( Exception )
                {
                // Any exception while defining methods leaves ServerInterface partly built, and
                // Init returns false.
                System.Windows.MessageBox.Show( "Не удалось инициализировать главный интерфейс" );
                return false;
                }

            return true;
            }

        public bool InitPGRouter( Int32 Port )
            {
            try
                {
                // Creates a second listening device on the given port; Port 7000 yields
                // <port>7000</port> in the config string. Passing this object as listener routes
                // its clients into _IncomingConnection, which recognizes them by comparing the
                // device with PGClient. A failure returns false without a message box, unlike
                // Init.
                SLib._CreateTCPDevice( "<config><name>PGClients</name><port>" + Port.ToString() + "</port></config>", this, 0, out PGClient );
                }
            catch ( Exception )
                {
                return false;
                }

            return true;
            }

        public bool ConnectServer( string Address, int Port, string ConnectionPassword )
            {
            // save connection data
            ServerPort = Port;
            ServerAddress = Address;
            // create tcp client
            try
                {
                // The stream is created on the Server device from Init, so Init must succeed
                // first. A null Server throws here, and the catch reports it as a connection
                // failure.
                UInt32 Handle = 0;
                Server._GetHandle( out Handle );
                SLib._CreateTCPStream( Handle, Address, Port, 0, out ServerStream );

                UInt32 StreamHandle = 0;
                ServerStream._GetHandle( out StreamHandle );
                ((IMediaDevice)Server)._Connect( StreamHandle );
                }
            catch ( Exception )
                {
                System.Windows.MessageBox.Show( "Не удалось подключиться к серверу" );
                return false;
                }

            // create msrv proto
            try
                {
                UInt32 ServerStreamHandle = 0;
                ServerStream._GetHandle( out ServerStreamHandle );
                // The same password goes to both the MSRV constructor and _ConnectDevice. Any
                // failure from here on, a rejected connect included, lands in the catch below and
                // returns false, with ServerStream already connected.
                SLib._CreateMSRVProto( 0x378, ConnectionPassword, 17, ServerStreamHandle, 0, out ServerMSRV );

                ServerMSRV._ConnectDevice( 0x378, ConnectionPassword, 15000 );

                int ClientType = 0;
                // Client type 14 identifies this link. _ConnectionLost checks for the same value
                // to decide that it is the RMI link that was lost.
                ServerMSRV._SendClientType( out ClientType, 14, 15000 );

                UInt32 ServerMSRVHandle = 0;
                ServerMSRV._GetHandle( out ServerMSRVHandle );

                UInt32 ServerInterfaceHandle = 0;
                ServerInterface._GetHandle( out ServerInterfaceHandle );
                // Binds the RMI protocol to this MSRV session and to the Common interface, with
                // this object as IRMIReceiver, so incoming server calls reach _Invoke. Only after
                // this step do the wrapper methods work.
                SLib._CreateRMIProto( ServerMSRVHandle, ServerInterfaceHandle, this, 0, out ServerRMI );
                }
            catch ( Exception )
                {
                System.Windows.MessageBox.Show( "Не удалось получить интерфейс сервера" );
                return false;
                }


            return true;
            }

        public void Dispose()
            {
            // Each device is released and then destroyed through SLib by its handle. The stream
            // and protocol objects created by ConnectServer are not touched here. When Init failed
            // before creating Server, both checks are false and SLib is never called.
            if ( Server != null )
                {
                UInt32 Handle = 0;
                Server._GetHandle( out Handle );
                SLib._ReleaseDevice( Handle, 0 );
                SLib._DestroyDevice( Handle, 0 );
                }

            if ( PGClient != null )
                {
                UInt32 Handle = 0;
                PGClient._GetHandle( out Handle );
                SLib._ReleaseDevice( Handle, 0 );
                SLib._DestroyDevice( Handle, 0 );
                }
            }

          #endregion

          #region Router

        public void _IncomingConnection( ITCPDevice Device, ITCPStream Stream )
            {
            try
                {
                // Only connections on the PGClient listener are handled. For a connection on any
                // other device, the two handles are read and nothing else happens.
                UInt32 ServerHandle = 0;
                Server._GetHandle( out ServerHandle );
                UInt32 StreamHandle = 0;
                Stream._GetHandle( out StreamHandle );

                if ( Device == PGClient )
                    {
                             IPGMSRVRouter Router = null;
                    // The router joins the local PG client's stream to the Server device, using
                    // the address and port saved by ConnectServer and the literal "11111" argument
                    // as written. It therefore depends on ConnectServer having run.
                    SLib._CreatePGMSRVRouter( ServerHandle, StreamHandle,
                                               ServerAddress,
                                               ServerPort, "11111", out Router );
                    if ( Router == null )
                        {                        
                        MessageBox.Show( "Cannot create PG-MSRV router" );
                        return;
                        }
                    UInt32 Handle = 0;
                    Router._GetHandle( out Handle );
                    // The reference from creation is released right away. The router stays
                    // reachable by stream handle: _ConnectionLost finds it with _GetPGMSRVRouter,
                    // then releases and destroys it.
                    SLib._ReleasePGMSRVRouter( Handle );
									
                    }
                }
            catch ( Exception e )
                {
                // Any exception, including a null Server after a failed Init, is shown to the user
                // and not passed back to the device.
                System.Windows.MessageBox.Show( "Ошибка создания PG подключения: " + e.Message );
                }
            }

        public void _ConnectionLost( ITCPDevice Device, ITCPStream Stream )
            {
            lock ( PGClientLocker )
                {
                // ClientType stays 0 unless an MSRV session is found for the stream. Its value
                // then picks which of the teardown branches below run.
                int ClientType = 0;

                UInt32 StreamHandle = 0;
                Stream._GetHandle( out StreamHandle );

                IMSRVProto MSRV = null;
                // The looked-up session is released right after its client type is read; the type
                // alone decides what else is torn down.
                SLib._GetMSRVProtoSTREAM( StreamHandle, 0, out MSRV );

                if ( MSRV != null )
                    {
                    UInt32 MSRVHandle = 0;
                    MSRV._GetHandle( out MSRVHandle );	
                    MSRV._getClientType( out ClientType );	
                    SLib._ReleaseMSRVProto( MSRVHandle, 0 );

                    // Type 14 is the value ConnectServer sent, so this is the RMI link. RMILost is
                    // set, and the RMI protocol and its parent MSRV session are released and
                    // destroyed through their handles.
                    if ( ClientType == 14 )
                        {
                        RMILost = true;
                        IRMIProto RMI = null;
                        SLib._GetRMIProtoSTREAM( StreamHandle, 0, out RMI );
                        IMSRVProto ParentMSRV = null;
                        RMI._getProto( out ParentMSRV );
                        UInt32 RMIHandle = 0, ParentMSRVHandle = 0;
                        RMI._GetHandle( out RMIHandle );
                        ParentMSRV._GetHandle( out ParentMSRVHandle );
                        SLib._ReleaseRMIProto( RMIHandle, 0 );
                        SLib._ReleaseRMIProto( RMIHandle, 0 );
                        SLib._DestroyRMIProto( RMIHandle, 0 );
                        SLib._ReleaseMSRVProto( ParentMSRVHandle, 0 );
                        SLib._DestroyMSRVProto( ParentMSRVHandle, 0 );
                        }

                    if ( ClientType == 15 )
                        PGLost = true;

                    // A PG session lost on the Server device also has its connected router
                    // released and destroyed. For a PG session on any other device, only PGLost is
                    // set.
                    if ( ClientType == 15 && Device == Server )
                        {
                        // release router
                        IPGMSRVRouter Router = null;
                        SLib._GetConnectedPGMSRVRouter( StreamHandle, 0, out Router );
                        if ( Router != null )
                            {
                            UInt32 RouterHandle = 0;
                            Router._GetHandle( out RouterHandle );
                            SLib._ReleasePGMSRVRouter( RouterHandle );
                            SLib._DestroyPGMSRVRouter( RouterHandle );
                            }
                        }
                    }
                else if ( Device == PGClient )
                    {
                    // Reached when the stream had no MSRV session and belongs to the PGClient
                    // listener. Only the router found by this stream's handle is torn down, and
                    // the method returns without a restart.
                    PGLost = true;
                    // release client router
                    IPGMSRVRouter Router = null;
                    SLib._GetPGMSRVRouter( StreamHandle, 0, out Router );
                    if ( Router != null )
                        {
                        UInt32 RouterHandle = 0;
                        Router._GetHandle( out RouterHandle );
                        SLib._ReleasePGMSRVRouter( RouterHandle );
                        SLib._DestroyPGMSRVRouter( RouterHandle );
                        }
                    // a local PG client closing its connection is no loss of the server: no restart
                    return;
                    }



                // Every path that has not returned above ends here and restarts the program. That
                // covers any stream with an MSRV session, whatever its client type, and a stream
                // without one on a device other than PGClient.
                Microsoft.Win32.RegistryKey key =
                  Microsoft.Win32.Registry.LocalMachine;
                // The install directory comes from the program's key under HKLM. Without that key,
                // the restart is abandoned after the message and this process keeps running.
                key = key.OpenSubKey( "Software\\Mirevel\\Energo\\2.1" );

                if ( key == null )
                    {
                    System.Windows.MessageBox.Show( "Необходимо переустановить сервер",
                     "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand );
                    return;
                    }

                // The value is cast to string, so a missing Directory value gives null, which the
                // concatenation below treats as an empty string.
                string dir = (string)key.GetValue( "Directory" );

                // restart the executable of the running program
                string ads = "\"" + dir + "\\" + System.IO.Path.GetFileName( Environment.ProcessPath ) + "\"";

                // The quoted path names the current executable's file inside that directory; for
                // example, directory C:\App and file Monitor.exe give "C:\App\Monitor.exe" with
                // the quotes. If Start returns null, this process is not killed.
                Process pro = Process.Start( ads );
                if ( pro == null )
                    {
                    System.Windows.MessageBox.Show( "Не удалось запустить администратор",
                       "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand );
                    return;
                    }


                Process Self = Process.GetCurrentProcess();
                // The new instance is started before this process kills itself, so the program is
                // replaced rather than left running twice.
                Self.Kill();


                }
            }

          #endregion

          #region RMI Receiver

        public unsafe void _Invoke( UInt32 Address, UInt16 Port, Int32 MethodIdx, ref byte Data, Int32 Size )
            {
            // Both checks run before the lock and leave Data unchanged. While OnNotification is
            // null or AcceptNotification is false, no callback is decoded, UseConnection and
            // UsedConnectionLost included, and their output fields stay as the server sent them.
            if ( !AcceptNotification )
                return;

            if ( OnNotification == null )
                return;

            lock ( invokelock )
                {
                // Data is the first byte of a native block of Size bytes. It is copied into a
                // managed array so the Get and Put helpers can work on it, and copied back at the
                // end so values written into buff replace the caller's block.
                byte [] buff = new byte[Size];
                fixed ( byte* p = &Data )
                {
                Marshal.Copy( new IntPtr( p ), buff, 0, Size );
                }

                switch ( MethodIdx )
                    {
                      case 4: // _Notify
                          {
                          string notification = "";

                          // NotifyClient layout: size at 0 and text pointer at 4, decoded as code
                          // page 1251. The terminator is kept in the string passed to
                          // OnNotification.
                          GetAString( ref buff, 4, 0, ref notification );

                          if ( OnNotification != null )
                              OnNotification( notification );
                          }
                        break;
                      case 13: //"_BeginUseConnection"
                        {
                        // Request [ unit32 Subscr, uint32 Connection, uint32 Serial, string Version, uint32 BaseVersion, bool New, integer ConnectionType ] : 
                        // Response [ bool Accept ]

                        UInt32 subscr = 0, connection = 0, serial = 0, baseversion = 0;
                        string version = "";
                        UInt32 isnew = 0;
                        bool New = false;
                        UInt32 ConnectionType = 0;

                        // Offsets traced: subscr 0, connection 4, serial 8, version size 12 and
                        // pointer 16, baseversion 20, isnew 24. GetString returns 20, so reading
                        // continues at baseversion.
                        Int32 offs = 0;
                        offs = GetDWORD( ref buff, offs, ref subscr );
                        offs = GetDWORD( ref buff, offs, ref connection );
                        offs = GetDWORD( ref buff, offs, ref serial );
                        offs = GetString( ref buff, offs + 4, offs, ref version );
                        offs = GetDWORD( ref buff, offs, ref baseversion );
                        offs = GetDWORD( ref buff, offs, ref isnew );

                        // Only the exact value 1 counts as true. Any other value, 2 included,
                        // leaves New false.
                        if ( isnew == 1 )
                            New = true;

                        // skip the output Accept (7 dword), ConnectionType follows it
                        offs = GetDWORD( ref buff, offs + 4, ref ConnectionType );

                        // When no handler is set, the Accept dword at 28 is left as received.
                        if ( OnUseConnection != null )
                            {
                            bool ret = OnUseConnection( subscr, connection, serial, version, baseversion, New, (Int32)ConnectionType );

                            // Accept is written at offset 28, between isnew at 24 and
                            // ConnectionType at 32, as 1 or 0.
                            offs = 7 * 4; // 7 dword
                            if ( ret )
                                PutDWORD( ref buff, offs, 1 );
                            else
                                PutDWORD( ref buff, offs, 0 );
                            }
                        }
                        break;
                      case 18: //"_UsedConnectionLost"
                        {
                        // Request [ unit32 Subscr, uint32 Connection ] : unit32 Reserved
                        UInt32 Subscr = 0, ConnectionId = 0;

                        // UsedConnectionLost layout: Subscr at 0, ConnectionId at 4, and a reply
                        // dword at 8 that is set to 0 once a handler has run.
                        Int32 offs = 0;
                        offs = GetDWORD( ref buff, offs, ref Subscr );
                        offs = GetDWORD( ref buff, offs, ref ConnectionId );

                        if ( OnUsedConnectionLost != null )
                            {
                            OnUsedConnectionLost( Subscr, ConnectionId );

                            offs = 2 * 4; // 2 dword
                            PutDWORD( ref buff, offs, 0 );
                            }
                        }
                        break;
                    }

                // The whole buffer is copied back, unchanged bytes included, so the caller's block
                // carries any Accept or reply value written above. Method indices without a case
                // come back unchanged.
                fixed ( byte* p = &Data )
                {
                Marshal.Copy( buff, 0, new IntPtr( p ), Size );
                }
                }
            }

          #endregion

          #region RMI Methods

        public string ErrorToString( int Err )
            {
            // Maps the MSRV and RMI error codes that the device and module wrappers return to user
            // text. Any code not listed falls through to the generic unknown-error text.
            switch ( Err )
                {
                case (int)MSRV_ERROR.MSRV_ERROR_OK:
                    return "OK";
                case (int)MSRV_ERROR.MSRV_UNKNOWN_ERROR:
                    return "Неизвестная ошибка";
                case (int)MSRV_ERROR.MSRV_ERROR_ACCESS_DENIED:
                    return "Отказано в доступе";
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
                }

            return "не известная ошибка";
            }

        public int GetVersion()
            {
            // Six bytes hold the three reply words, and no request fields are sent. On success the
            // version is stored in the Version_ fields and 0 is returned; any exception gives -1.
            byte [] buff = new byte[6];

            try
                {
                ServerRMI._Call( "GetVersion", ref buff[0], buff.Length );

                // Response [ uint16 Major, uint16 Minor, uint16 Build ]
                Int32 offs = 0;
                offs = GetWORD( ref buff, offs, ref Version_Major );
                offs = GetWORD( ref buff, offs, ref Version_Minor );
                                  GetWORD( ref buff, offs, ref Version_Build );
                }
            catch ( Exception )
                {
                return -1;
                }

            return 0;
            }

        public int Authorize( int ClientType, int Version_Major, int Version_Minor, int Version_Build,
                               string User, string Password )
            {
            // Layout traced: four words at 0 to 7, User size at 8 and pointer at 12, Password size
            // at 16 and pointer at 20, filling the 24 bytes exactly. Each PutString returns the
            // offset after its pointer, which becomes the next size offset.
            byte [] buff = new byte[24];

            try
                {
                Int32 offs = 0;
                offs = PutWORD( ref buff, offs, (UInt16)ClientType );
                // These version arguments shadow the Version_ fields, so the values sent are
                // whatever the caller passes, not what GetVersion stored.
                offs = PutWORD( ref buff, offs, (UInt16)Version_Major );
                offs = PutWORD( ref buff, offs, (UInt16)Version_Minor );
                offs = PutWORD( ref buff, offs, (UInt16)Version_Build );
                offs = PutString( ref buff, offs + 4, offs, User );
                offs = PutString( ref buff, offs + 4, offs, Password );

                ServerRMI._Call( "Authorize", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                // An UnauthorizedAccessException from _Call becomes -2 and anything else -1;
                // success gives 0. No reply field is read. Most wrappers below use the same
                // mapping.
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // EnumDevices: [ List<device> Devices ]

        public int EnumDevices( ref string Devices )
            {
            // Reply layout: string size at 0 and pointer at 4, decoded as UTF-16 with the
            // terminator kept. Devices keeps the caller's value when _Call throws.
            byte [] buff = new byte[8];

            try
                {
                ServerRMI._Call( "EnumDevices", ref buff[0], buff.Length );

                GetString( ref buff, 4, 0, ref Devices );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        public List<ServerDevice> GetDeviceList()
            {
            string dev = "";
            List<ServerDevice> list = new List<ServerDevice>();

            // A result of -2 or any other failure is reported here and turned into null, so
            // callers get a list only on success.
            int Error = EnumDevices( ref dev );

            if ( Error == -2 )
                {
                System.Windows.MessageBox.Show( "Доступ запрещен", "Получение списка устройств" );
                return null;
                }

            if ( Error != 0 )
                {
                System.Windows.MessageBox.Show( "Не предвиденная ошибка", "Получение списка устройств" );
                return null;
                }

            XmlDocument dom = new XmlDocument();

            try
                {
                // Drops the terminator kept by GetString. An empty reply makes Remove(-1) throw,
                // which ends in the parse-error message and a null result.
                dev = dev.Remove( dev.Length - 1 );
                dom.LoadXml( dev );

                XmlElement xel = dom.DocumentElement;
                XmlNodeList dl = xel.GetElementsByTagName( "device" );

                for ( int i = 0; i < dl.Count; i++ )
                    {
                    // Each element is parsed twice. A base ServerDevice reads the type attribute,
                    // and then an instance of the matching class parses the same element again for
                    // its own fields.
                    ServerDevice ss = new ServerDevice();
                    ss.FromXML( dl[i] as XmlElement );

                    // Only TCP, modem and USB types are added, and USB devices stay plain
                    // ServerDevice objects. Any other type, RS232 included, is left out without
                    // notice.
                    switch ( ss.Type )
                        {
                        case (int)DEVICE_TYPE.DT_TCP:
                            {
                            ServerTCPDevice d = new ServerTCPDevice();
                            d.FromXML( dl[i] as XmlElement );
                            list.Add( d );
                            }
                            break;
                        case (int)DEVICE_TYPE.DT_MODEM:
                            {
                            ServerModemDevice d = new ServerModemDevice();
                            d.FromXML( dl[i] as XmlElement );
                            list.Add( d );
                            }
                            break;
                        case (int)DEVICE_TYPE.DT_USB:
                            {
                            ServerDevice d = new ServerDevice();
                            d.FromXML( dl[i] as XmlElement );
                            list.Add( d );
                            }                        
                            break;
                        }
                    }
                }
            catch ( Exception )
                {
                System.Windows.MessageBox.Show( "Ошибка интерпретации ответа", "Получение списка устройств" );
                return null;
                }

            return list;
            }

        // EnumConnections: [ List<connection> Connections ]

        public int EnumConnections( ref string Connections )
            {
            // Same layout as EnumDevices, but the text is decoded as code page 1251 by GetAString,
            // which swallows copy and decode errors instead of throwing.
            byte [] buff = new byte[8];

            try
                {
                ServerRMI._Call( "EnumConnections", ref buff[0], buff.Length );

                GetAString( ref buff, 4, 0, ref Connections );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        public List<ServerConnection> GetConnectionsList()
            {
            string connections = "";
            List<ServerConnection> ConLIst = new List<ServerConnection>();

            int Error = EnumConnections( ref connections );

            if ( Error == -2 )
                {
                System.Windows.MessageBox.Show( "Доступ запрещен", "Получение списка соединений" );
                return null;
                }

            if ( Error != 0 )
                {
                System.Windows.MessageBox.Show( "Не предвиденная ошибка", "Получение списка соединений" );
                return null;
                }

            XmlDocument dom = new XmlDocument();

            try
                {
                // Drops the terminator counted in the reply size. An empty reply throws here and
                // yields the error message and a null result.
                connections = connections.Remove( connections.Length - 1 );
                dom.LoadXml( connections );

                XmlElement xel = dom.DocumentElement;
                // Connection elements are named c and carry their type in the t attribute, which
                // ServerConnection.FromXML reads.
                XmlNodeList dl = xel.GetElementsByTagName( "c" );

                for ( int i = 0; i < dl.Count; i++ )
                    {
                    // The base parse decides the class. Typed entries are parsed again from the
                    // same element, while undefined-type entries are added as this base object.
                    ServerConnection cc = new ServerConnection();

                    cc.FromXML( dl[i] as XmlElement );

                    // Entries whose type matches none of the four branches are left out of the
                    // list.
                    if ( cc.Type == (int)CONNECTION_TYPE.CONNECTION_UNDEFINED ) // MSRV
                        {
                        ConLIst.Add( cc );
                        }
                    else if ( cc.Type == (int)CONNECTION_TYPE.CONNECTION_DEVICE ) // Device
                        {
                        ServerDeviceConnection dc = new ServerDeviceConnection();
                        dc.FromXML( dl[i] as XmlElement );
                        ConLIst.Add( dc );
                        }
                    else if ( cc.Type == (int)CONNECTION_TYPE.CONNECTION_CLIENT ) // Client
                        {
                        ServerClientConnection cec = new ServerClientConnection();
                        cec.FromXML( dl[i] as XmlElement );
                        ConLIst.Add( cec );
                        }
                    else if ( cc.Type == 3 ) // PG
                        {
                        // Type 3, PG connections, has no named constant here. These entries get
                        // the ServerPGConnection class, which parses only the base fields.
                        ServerPGConnection pg = new ServerPGConnection();
                        pg.FromXML( dl[i] as XmlElement );
                        ConLIst.Add( pg );
                        }
                    }
                }
            catch ( Exception )
                {
                System.Windows.MessageBox.Show( "Ошибка интерпретации ответа", "Получение списка устройств" );
                return null;
                }

            return ConLIst;
            }

        // GetConnectionStats: [ uint Connection ] [ uint Sent, longlong SentTime, uint Received, longlong ReceivedTime ]

        public int GetConnectionStats( UInt32 ConnectionId, ref UInt32 Sent, ref UInt64 SentTime,
                                        ref UInt32 Received, ref UInt64 ReceivedTime )
            {
            // Layout traced: ConnectionId at 0, Sent at 4, SentTime at 8 to 15, Received at 16,
            // ReceivedTime at 20 to 27. The output slots are zeroed before the call and read back
            // from offset 4 after it.
            byte [] buff = new byte[28];

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ConnectionId );
                offs = PutDWORD( ref buff, offs, 0 );
                offs = PutLONGLONG( ref buff, offs, 0 );
                offs = PutDWORD( ref buff, offs, 0 );
                offs = PutLONGLONG( ref buff, offs, 0 );

                ServerRMI._Call( "GetConnectionStats", ref buff[0], buff.Length );

                offs = 4;
                offs = GetDWORD( ref buff, offs, ref Sent );
                offs = GetLONGLONG( ref buff, offs, ref SentTime );
                offs = GetDWORD( ref buff, offs, ref Received );
                offs = GetLONGLONG( ref buff, offs, ref ReceivedTime );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // CreateDevice: [ string Params ] : uint Error

        public int CreateDevice( string Params )
            {
            // Params travels as a size at 0 and a pointer at 4. The reply Error is read at offset
            // 8, so only the first 12 of the 24 bytes carry fields.
            byte [] buff = new byte[24];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, Params );

                ServerRMI._Call( "CreateDevice", ref buff[0], buff.Length );

                offs = 2 * 4; // 2 dword
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            // Returns the server's Error dword on success, which ErrorToString can turn into text,
            // or -2/-1 when _Call throws. A null Params throws inside PutString and gives -1.
            return (int)Error;
            }

        // StartDevice: [ string Name ] : uint Error

        public int StartDevice( string Name )
            {
            // The name-only device calls StartDevice, StopDevice, DeleteDevice and ConfigDevice
            // share this 12-byte layout: string size 0, pointer 4, Error 8.
            byte [] buff = new byte[12];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, Name );

                ServerRMI._Call( "StartDevice", ref buff[0], buff.Length );

                offs = 2 * 4; // 2 dword
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return (int)Error;
            }

        // StopDevice: [ string Name ] : uint Error

        public int StopDevice( string Name )
            {
            // Same layout as StartDevice. The server's Error dword is the return value after a
            // completed call.
            byte [] buff = new byte[12];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, Name );

                ServerRMI._Call( "StopDevice", ref buff[0], buff.Length );

                offs = 2 * 4; // 2 dword
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return (int)Error;
            }

        // DeleteDevice: [ string Name ] : uint Error

        public int DeleteDevice( string Name )
            {
            byte [] buff = new byte[12];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, Name );

                ServerRMI._Call( "DeleteDevice", ref buff[0], buff.Length );

                offs = 2 * 4; // 2 dword
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return (int)Error;
            }

        // ConfigDevice: [ string Params ] : uint Error

        public int ConfigDevice( string Params )
            {
            byte [] buff = new byte[12];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, Params );

                ServerRMI._Call( "ConfigDevice", ref buff[0], buff.Length );

                offs = 2 * 4; // 2 dword
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return (int)Error;
            }

        // [ string ModuleName ] : uint ModuleCookie, uint Error

        public int ConnectModule( string ModuleName, ref UInt32 ModuleCookie )
            {
            // Layout traced: ModuleName size 0 and pointer 4, ModuleCookie 8, Error 12. Both
            // outputs are zeroed before the call, and ModuleCookie is set only when the call
            // succeeds.
            byte [] buff = new byte[16];
            UInt32 Err = 0;

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, ModuleName );
                offs = PutDWORD( ref buff, offs, 0 );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "ConnectModule", ref buff[0], buff.Length );

                offs = 2 * 4; // 2 dword
                offs = GetDWORD( ref buff, offs, ref ModuleCookie );
                                 GetDWORD( ref buff, offs, ref Err );
                }
            catch ( Exception e )
                {
                // From here through NewImmediateTask, exceptions map to 2 for
                // UnauthorizedAccessException and 1 for anything else, instead of -2 and -1.
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Err;
            }

        // DisconnectModule: [ uint ModuleCookie ] : uint Error

        public int DisconnectModule( UInt32 ModuleCookie )
            {
            // Layout: ModuleCookie at 0 and Error at 4, the only field read back.
            byte [] buff = new byte[8];
            UInt32 Err = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ModuleCookie );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "DisconnectiModule", ref buff[0], buff.Length );

                offs = 4; // 1 dword
                GetDWORD( ref buff, offs, ref Err );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Err;
            }

        // UsedConnectionSend: [ uint ModuleCookie, uint ConnectionId, byte RequestType, byte SubPacket, bytes Data ] : uint Error

        public int UsedConnectionSend( uint ModuleCookie, uint ConnectionId, byte RequestType, byte SubPacket, byte [] Data )
            {
            // Layout traced: ModuleCookie 0, ConnectionId 4, RequestType 8, SubPacket 9, Data size
            // 10 and pointer 14, Error 18 to 21. That is why the buffer is 22 bytes and the reply
            // offset adds up to 18.
            byte [] buff = new byte[22];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ModuleCookie );
                offs = PutDWORD( ref buff, offs, ConnectionId );
                offs = PutByte( ref buff, offs, RequestType );
                offs = PutByte( ref buff, offs, SubPacket );
                // Data is copied into SLib-allocated memory before the call. A null array throws
                // in PutVector, and the method returns 1.
                offs = PutVector( ref buff, offs + 4, offs, Data );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "UsedConnectionSend", ref buff[0], buff.Length );

                offs = 2 * 4 + 2 * 1 + 2 * 4; // 2 dword, 2 byte, 1 vector
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Error;
            }

        // UsedConnectionCmd: [ uint ModuleCookie, uint ConnectionId, byte RequestType, byte Address, byte Command, bytes Data ] : uint Error

        public int UsedConnectionCmd( uint ModuleCookie, uint ConnectionId, byte RequestType, byte Address,
                                       byte Command, byte [] Data )
            {
            // Layout traced: two dwords at 0 and 4, RequestType, Address and Command at 8, 9 and
            // 10, Data size 11 and pointer 15, Error 19 to 22, filling the 23-byte buffer.
            byte [] buff = new byte[23];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ModuleCookie );
                offs = PutDWORD( ref buff, offs, ConnectionId );
                offs = PutByte( ref buff, offs, RequestType );
                offs = PutByte( ref buff, offs, Address );
                offs = PutByte( ref buff, offs, Command );
                offs = PutVector( ref buff, offs + 4, offs, Data );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "UsedConnectionCmd", ref buff[0], buff.Length );

                offs = 2 * 4 + 3 * 1 + 2 * 4; // 2 dword, 3 byte, 1 vector
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Error;
            }

        // UsedConnectionRead: [ uint ModuleCookie, uint ConnectionId, byte RequestType, byte SubPacket, bytes Data, uint Error ] :
        //                       [ byte RequestType, byte SubPacket, bytes Data, uint Error ]

        public int UsedConnectionRead( uint ModuleCookie, uint ConnectionId, ref byte RequestType, ref byte SubPacket,
                                        ref byte [] Data )
            {
            // Layout traced: ModuleCookie 0, ConnectionId 4, RequestType 8, SubPacket 9, Data size
            // 10 and pointer 14, the input dword 3000 at 18, Error 22. The byte, size and pointer
            // slots are zeroed so the server fills them.
            byte [] buff = new byte[26];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ModuleCookie );
                offs = PutDWORD( ref buff, offs, ConnectionId );
                offs = PutByte( ref buff, offs, 0 );
                offs = PutByte( ref buff, offs, 0 );
                offs = PutDWORD( ref buff, offs, 0 );
                offs = PutDWORD( ref buff, offs, 0 );
                offs = PutDWORD( ref buff, offs, 3000 );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "UsedConnectionRead", ref buff[0], buff.Length );

                offs = 2 * 4; // 2 dword
                offs = GetByte( ref buff, offs, ref RequestType );
                offs = GetByte( ref buff, offs, ref SubPacket );
                // GetVector reads the size at 10 and the pointer at 14, copies the native bytes
                // into a new Data array and returns 18. The + 4 then skips the input dword at 18
                // to reach Error at 22.
                offs = GetVector( ref buff, offs + 4, offs, ref Data );
                offs = GetDWORD( ref buff, offs + 4, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            // RequestType, SubPacket and Data are replaced only as the reads succeed. After an
            // exception in _Call they keep the caller's values, while a failure in GetVector
            // leaves the two bytes already replaced.
            return (int)Error;
            }
        // UsedConnectionRelease: [ uint ModuleCookie, uint ConnectionId, uint Close ] : uint Error

        public int UsedConnectionRelease( uint ModuleCookie, uint ConnectionId, uint Close )
            {
            // Layout: three input dwords at 0, 4 and 8, and Error at 12.
            byte [] buff = new byte[16];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ModuleCookie );
                offs = PutDWORD( ref buff, offs, ConnectionId );
                offs = PutDWORD( ref buff, offs, Close );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "UsedConnectionRelease", ref buff[0], buff.Length );

                offs = 3 * 4; // 3 dword
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Error;
            }

        // UsedConnectionSetActivity: [ uint ModuleCookie, uint ConnectionId, string Activity, string Stage ] : uint Error

        public int UsedConnectionSetActivity( uint ModuleCookie, uint ConnectionId, string Activity, string Stage )
            {
            // Layout traced: ModuleCookie 0, ConnectionId 4, Activity size 8 and pointer 12, Stage
            // size 16 and pointer 20, Error 24, matching 2 * 4 + 2 * 2 * 4.
            byte [] buff = new byte[28];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ModuleCookie );
                offs = PutDWORD( ref buff, offs, ConnectionId );
                offs = PutString( ref buff, offs + 4, offs, Activity );
                offs = PutString( ref buff, offs + 4, offs, Stage );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "UsedConnectionSetActivity", ref buff[0], buff.Length );

                offs = 2 * 4 + 2 * 2 * 4; // 2 dword, 2 vectors
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Error;
            }

        // UsedConnectionSetActivityStage: [ uint ModuleCookie, uint ConnectionId, string Stage ] : uint Error

        public int UsedConnectionSetActivityStage( uint ModuleCookie, uint ConnectionId, string Stage )
            {
            // Layout: two dwords, then Stage size at 8 and pointer at 12, then Error at 16.
            byte [] buff = new byte[20];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ModuleCookie );
                offs = PutDWORD( ref buff, offs, ConnectionId );
                offs = PutString( ref buff, offs + 4, offs, Stage );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "UsedConnectionSetActivityStage", ref buff[0], buff.Length );

                offs = 2 * 4 + 2 * 4; // 2 dword, 1 vector
                GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Error;
            }

        // ConnectToDevice: [ uint ModuleCookie, string DeviceName, string Address, uint Serial, string Password, string Tasks, uint CloseWhenFinish ] : uint ConnectionId, uint Error

        public int ConnectToDevice( uint ModuleCookie, string DeviceName, string Address, UInt32 Serial, string Password,
                                     string Tasks, UInt32 CloseWhenFinish, ref UInt32 ConnectionId )
            {
            // Layout traced: ModuleCookie 0, DeviceName 4/8, Address 12/16, Serial 20, Password
            // 24/28, Tasks 32/36, CloseWhenFinish 40, ConnectionId 44, Error 48, for 52 bytes.
            // Each string is a size followed by a pointer.
            byte [] buff = new byte[52];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, ModuleCookie );
                offs = PutString( ref buff, offs + 4, offs, DeviceName );
                offs = PutString( ref buff, offs + 4, offs, Address );
                offs = PutDWORD( ref buff, offs, Serial );
                offs = PutString( ref buff, offs + 4, offs, Password );
                offs = PutString( ref buff, offs + 4, offs, Tasks );
                offs = PutDWORD( ref buff, offs, CloseWhenFinish );
                offs = PutDWORD( ref buff, offs, 0 );
                offs = PutDWORD( ref buff, offs, 0 );

                ServerRMI._Call( "ConnectToDevice", ref buff[0], buff.Length );

                offs = 3 * 4 + 4 * 2 * 4; // 3 dword, 4 vectors
                offs = GetDWORD( ref buff, offs, ref ConnectionId );
                       GetDWORD( ref buff, offs, ref Error );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            // ConnectionId is set only when the call succeeds. The return value is the server's
            // Error, or 2/1 when _Call throws.
            return (int)Error;
            }

        // UserAdded: [ string UserLogin ]

        public int UserAdded( string UserLogin )
            {
            // Only the login string is sent, as size 0 and pointer 4, and the method has no reply
            // field. Error stays 0, so a completed call returns 0.
            byte [] buff = new byte[8];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, UserLogin );

                ServerRMI._Call( "UserAdded", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Error;
            }

        // UserRemoved: [ string UserLogin ]

        public int UserRemoved( string UserLogin )
            {
            // Same shape as UserAdded: one string sent, nothing read back, 0 after a completed
            // call.
            byte [] buff = new byte[8];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, UserLogin );

                ServerRMI._Call( "UserRemoved", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Error;
            }

        // GetPostgre: [ string Source, string User, string Password ]

        public int GetPostgre( ref string Source, ref string User, ref string Password )
            {
            // Layout traced: three size and pointer pairs at 0/4, 8/12 and 16/20, plus a dword at
            // 24 that is not read. The first string goes to User, the second to Password and the
            // third to Source.
            byte [] buff = new byte[28];

            try
                {
                ServerRMI._Call( "GetPostgre", ref buff[0], buff.Length );

                Int32 offs = GetString( ref buff, 4, 0, ref User );
                // Each string loses its last char, the terminator. An empty string makes
                // Remove(-1) throw, and the method returns -1 with the earlier outputs already
                // replaced.
                User = User.Remove( User.Length - 1 );
                offs = GetString( ref buff, offs + 4, offs, ref Password );
                Password = Password.Remove( Password.Length - 1 );
                offs = GetString( ref buff, offs + 4, offs, ref Source );
                Source = Source.Remove( Source.Length - 1 );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // NewImmediateTask: [ uint TaskId ]

        public int NewImmediateTask( UInt32 Task_id )
            {
            // Sends Task_id at offset 0. The method has no reply field, so a completed call
            // returns 0.
            byte [] buff = new byte[8];
            UInt32 Error = 0;

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, Task_id );

                ServerRMI._Call( "NewImmediateTask", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return 2;
                return 1;
                }

            return (int)Error;
            }

        // SetNotifications: [ bool On ] : uint Error

        public int SetNotifications( bool On )
            {
            // On is sent as dword 1 or 0 at offset 0, and the server's Error is read at offset 4
            // and returned.
            byte [] buff = new byte[8];

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, (UInt32)(On ? 1 : 0) );

                ServerRMI._Call( "SetNotifications", ref buff[0], buff.Length );

                UInt32 Error = 0;
                GetDWORD( ref buff, 4, ref Error );
                return (int)Error;
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }
            }

        // SetEventNotifications: [ bool On ] : uint Error

        public int SetEventNotifications( bool On )
            {
            // Same layout as SetNotifications: the flag at 0 and Error at 4.
            byte [] buff = new byte[8];

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, (UInt32)(On ? 1 : 0) );

                ServerRMI._Call( "SetEventNotifications", ref buff[0], buff.Length );

                UInt32 Error = 0;
                GetDWORD( ref buff, 4, ref Error );
                return (int)Error;
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }
            }

        // Firmware transfer

        // BeginFirmwareTransfer [ string FileName, string Comment, uint FileSize ] : [ uint FileCookie, uint Error ]

        public int BeginFirmwareTransfer( string FileName, string Comment, UInt32 FileSize, ref UInt32 FileCookie )
            {
            // Layout traced: FileName size 0 and pointer 4, Comment size 8 and pointer 12,
            // FileSize 16. offs is then 20, where the server writes FileCookie, followed by Error
            // at 24.
            byte [] buff = new byte[28];

            try
                {
                Int32 offs = 0;
                offs = PutString( ref buff, offs + 4, offs, FileName );
                offs = PutString( ref buff, offs + 4, offs, Comment );
                offs = PutDWORD( ref buff, offs, FileSize );

                ServerRMI._Call( "BeginFirmwareTransfer", ref buff[0], buff.Length );

                // FileCookie is the value that FirmwareTransfer, EndFirmwareTransfer and
                // CancelFirmwareTransfer take as their first dword.
                offs = GetDWORD( ref buff, offs, ref FileCookie );

                UInt32 Error = 0;
                GetDWORD( ref buff, offs, ref Error );
                return (int)Error;
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }
            }

        // FirmwareTransfer [ uint FileCookie, uint PartNumber, uint PartsCount, bytes Part ] : [ uint Error ]

        public int FirmwareTransfer( UInt32 FileCookie, UInt32 PartNumber, UInt32 PartsCount, byte [] Part )
            {
            // Layout traced: FileCookie 0, PartNumber 4, PartsCount 8, Part size 12 and pointer
            // 16. PutVector returns 20, where Error is read.
            byte [] buff = new byte[24];

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, FileCookie );
                offs = PutDWORD( ref buff, offs, PartNumber );
                offs = PutDWORD( ref buff, offs, PartsCount );
                offs = PutVector( ref buff, offs + 4, offs, Part );

                ServerRMI._Call( "FirmwareTransfer", ref buff[0], buff.Length );

                UInt32 Error = 0;
                GetDWORD( ref buff, offs, ref Error );
                return (int)Error;
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }
            }

        // EndFirmwareTransfer [ uint FileCookie ] : [ uint Error ]

        public int EndFirmwareTransfer( UInt32 FileCookie )
            {
            // Error is read at offset 4, right after FileCookie; the other bytes of the 24-byte
            // buffer stay zero.
            byte [] buff = new byte[24];

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, FileCookie );

                ServerRMI._Call( "EndFirmwareTransfer", ref buff[0], buff.Length );

                UInt32 Error = 0;
                GetDWORD( ref buff, offs, ref Error );
                return (int)Error;
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }
            }

        // CancelFirmwareTransfer [ uint FileCookie ] : [ uint Error ]

        public int CancelFirmwareTransfer( UInt32 FileCookie )
            {
            // Same layout as EndFirmwareTransfer: one input dword at 0 and Error at 4.
            byte [] buff = new byte[24];

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, FileCookie );

                ServerRMI._Call( "CancelFirmwareTransfer", ref buff[0], buff.Length );

                UInt32 Error = 0;
                GetDWORD( ref buff, offs, ref Error );
                return (int)Error;
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }
            }

        // RemoveFirmware [ uint FirmwareId ] : [ uint Error ]

        public int RemoveFirmware( UInt32 Firmware_id )
            {
            // Same layout as EndFirmwareTransfer, with the firmware id at 0 and Error at 4.
            byte [] buff = new byte[24];

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, Firmware_id );

                ServerRMI._Call( "RemoveFirmware", ref buff[0], buff.Length );

                UInt32 Error = 0;
                GetDWORD( ref buff, offs, ref Error );
                return (int)Error;
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }
            }

        // Server log: 6 flags (n, e, w, s, i, c) for each of 7 objects
        // (slib, device, stream, msrv, rmi, pgmsrv, msrvpg)

        private void GetLogString( byte [] In, int Offs, ref string Out )
            {
            // Builds a string from the letters whose flag byte equals exactly 1, in the fixed
            // order n, e, w, s, i, c. Bytes 0,1,1,0,0,1 give "ewc", and any other byte value
            // counts as off. An In shorter than Offs + 6 throws.
            Out = "";
            if ( In[Offs] == 1 )
                Out += "n";
            if ( In[Offs + 1] == 1 )
                Out += "e";
            if ( In[Offs + 2] == 1 )
                Out += "w";
            if ( In[Offs + 3] == 1 )
                Out += "s";
            if ( In[Offs + 4] == 1 )
                Out += "i";
            if ( In[Offs + 5] == 1 )
                Out += "c";
            }

        private void PutLogString( string In, ref byte [] Out, int Offs )
            {
            // Zeroes the six slots first, then sets each flag whose letter appears anywhere in In,
            // so order and repeats do not matter: "cwe" and "ewc" both give 0,1,1,0,0,1. Other
            // letters are ignored, and a null In throws.
            for ( int i = 0; i < 6; i++ )
                Out[Offs + i] = 0;

            if ( In.IndexOf( 'n' ) != -1 )
                Out[Offs] = 1;
            if ( In.IndexOf( 'e' ) != -1 )
                Out[Offs + 1] = 1;
            if ( In.IndexOf( 'w' ) != -1 )
                Out[Offs + 2] = 1;
            if ( In.IndexOf( 's' ) != -1 )
                Out[Offs + 3] = 1;
            if ( In.IndexOf( 'i' ) != -1 )
                Out[Offs + 4] = 1;
            if ( In.IndexOf( 'c' ) != -1 )
                Out[Offs + 5] = 1;
            }

        private byte [] PutLogStrings( string slib, string device, string stream, string msrv, string rmi, string pgmsrv, string msrvpg )
            {
            // 42 bytes are 7 objects times 6 flags, stored at offsets 0, 6, 12 and so on up to 36
            // in parameter order. GetSysLog reads them back at the same offsets.
            byte [] data = new byte[42];
            PutLogString( slib, ref data, 0 );
            PutLogString( device, ref data, 6 );
            PutLogString( stream, ref data, 12 );
            PutLogString( msrv, ref data, 18 );
            PutLogString( rmi, ref data, 24 );
            PutLogString( pgmsrv, ref data, 30 );
            PutLogString( msrvpg, ref data, 36 );
            return data;
            }

        // GetSysLog: [ bytes Log ] : uint Error

        public int GetSysLog( ref string slib, ref string device, ref string stream, ref string msrv, ref string rmi,
                               ref string pgmsrv, ref string msrvpg )
            {
            // Only the vector's size at 0 and its pointer at 4 are read from the 60-byte buffer.
            byte [] buff = new byte[60];

            try
                {
                ServerRMI._Call( "GetSysLog", ref buff[0], buff.Length );

                byte [] data = new byte[0];
                // The vector must hold at least 42 bytes. A shorter one makes GetLogString throw,
                // and the method returns -1 with some outputs already set.
                GetVector( ref buff, 4, 0, ref data );

                GetLogString( data, 0, ref slib );
                GetLogString( data, 6, ref device );
                GetLogString( data, 12, ref stream );
                GetLogString( data, 18, ref msrv );
                GetLogString( data, 24, ref rmi );
                GetLogString( data, 30, ref pgmsrv );
                GetLogString( data, 36, ref msrvpg );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // SetSysLog: [ bytes Log ] : uint Error

        public int SetSysLog( string slib, string device, string stream, string msrv, string rmi, string pgmsrv, string msrvpg )
            {
            // Layout: flag vector size at 0 and pointer at 4, and a reply dword at 8 that is not
            // read, so a completed call returns 0.
            byte [] buff = new byte[12];

            try
                {
                PutVector( ref buff, 4, 0, PutLogStrings( slib, device, stream, msrv, rmi, pgmsrv, msrvpg ) );

                ServerRMI._Call( "SetSysLog", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // GetSysLogStats: [ string Date, uint Size, uint Error ]

        public int GetSysLogStats( ref string Date, ref UInt32 Size )
            {
            // Layout: Date size 0 and pointer 4, Size at 8, and a dword at 12 that is not read.
            // Date keeps its terminator, because it is not trimmed as in GetPostgre.
            byte [] buff = new byte[16];

            try
                {
                ServerRMI._Call( "GetSysLogStats", ref buff[0], buff.Length );

                Int32 offs = GetString( ref buff, 4, 0, ref Date );
                GetDWORD( ref buff, offs, ref Size );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // CleanLog: [ uint Error ]

        public int CleanLog()
            {
            // Sends nothing and reads nothing, so a result of 0 means only that _Call did not
            // throw.
            byte [] buff = new byte[16];

            try
                {
                ServerRMI._Call( "CleanLog", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // SetMonitorLog: [ bytes Log ] : uint Error - subscribes to log events (<ev ...> notifications)

        public int SetMonitorLog( string slib, string device, string stream, string msrv, string rmi, string pgmsrv, string msrvpg )
            {
            // Same layout as SetSysLog. The reply dword at 8 is not read.
            byte [] buff = new byte[12];

            try
                {
                PutVector( ref buff, 4, 0, PutLogStrings( slib, device, stream, msrv, rmi, pgmsrv, msrvpg ) );

                ServerRMI._Call( "SetMonitorLog", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // GetRedial: [ uint Type, uint Hour, uint Min, uint Duration, uint Interval, uint Error ]

        public int GetRedial( ref UInt32 Type, ref UInt32 Hour, ref UInt32 Min, ref UInt32 Duration, ref UInt32 Interval )
            {
            // Reads five dwords at offsets 0 to 16. The sixth, at 20, is not read, so 0 means only
            // that _Call succeeded.
            byte [] buff = new byte[24];

            try
                {
                ServerRMI._Call( "GetRedial", ref buff[0], buff.Length );

                Int32 offs = 0;
                offs = GetDWORD( ref buff, offs, ref Type );
                offs = GetDWORD( ref buff, offs, ref Hour );
                offs = GetDWORD( ref buff, offs, ref Min );
                offs = GetDWORD( ref buff, offs, ref Duration );
                       GetDWORD( ref buff, offs, ref Interval );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // SetRedial: [ uint Type, uint Hour, uint Min, uint Duration, uint Interval ] : uint Error

        public int SetRedial( UInt32 Type, UInt32 Hour, UInt32 Min, UInt32 Duration, UInt32 Interval )
            {
            // Writes the same five dwords at 0 to 16. The reply dword at 20 is not read.
            byte [] buff = new byte[24];

            try
                {
                Int32 offs = 0;
                offs = PutDWORD( ref buff, offs, Type );
                offs = PutDWORD( ref buff, offs, Hour );
                offs = PutDWORD( ref buff, offs, Min );
                offs = PutDWORD( ref buff, offs, Duration );
                       PutDWORD( ref buff, offs, Interval );

                ServerRMI._Call( "SetRedial", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // GetTaskSteps: [ uint CheckSerial, uint CheckDateTime, uint Error ]

        public int GetTaskSteps( ref UInt32 CheckSerial, ref UInt32 CheckDateTime )
            {
            // CheckSerial is read at 0 and CheckDateTime at 4; the dword at 8 is not read.
            byte [] buff = new byte[12];

            try
                {
                ServerRMI._Call( "GetTaskSteps", ref buff[0], buff.Length );

                Int32 offs = GetDWORD( ref buff, 0, ref CheckSerial );
                GetDWORD( ref buff, offs, ref CheckDateTime );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

        // SetTaskSteps: [ uint CheckSerial, uint CheckDateTime ] : uint Error

        public int SetTaskSteps( UInt32 CheckSerial, UInt32 CheckDateTime )
            {
            // Writes the two dwords at 0 and 4. The reply at 8 is not read.
            byte [] buff = new byte[12];

            try
                {
                Int32 offs = PutDWORD( ref buff, 0, CheckSerial );
                PutDWORD( ref buff, offs, CheckDateTime );

                ServerRMI._Call( "SetTaskSteps", ref buff[0], buff.Length );
                }
            catch ( Exception e )
                {
                if ( e is UnauthorizedAccessException )
                    return -2;
                return -1;
                }

            return 0;
            }

          #endregion

        /// <summary>
        /// Device entry built from one device element by GetDeviceList. Subclasses add their own
        /// fields and override FromXML and ToXMLString.
        /// </summary>
        public class ServerDevice
            {
            /// <summary>
            /// Filled from an optional newname element and left empty when it is absent.
            /// </summary>
            public string NewName = "";

            public Int32 Type { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Display name of Type. Values outside the four listed constants, including the
            /// constructor's DT_NOT_DEFINED, show the fallback text.
            /// </summary>
            public string TextType
                {
                get
                    {
                    switch ( Type )
                        {
                        case (int)DEVICE_TYPE.DT_RS232:
                            return "RS232";
                        case (int)DEVICE_TYPE.DT_TCP:
                            return "TCP";
                        case (int)DEVICE_TYPE.DT_MODEM:
                            return "Modem";
                        case (int)DEVICE_TYPE.DT_USB:
                            return "USB";
                        }
                    return "не известно";
                    }
                }
                    public string State { get; set; }

            public ServerDevice()
                {
                Type = (int)DEVICE_TYPE.DT_NOT_DEFINED;
                Name = "";
                }

            public virtual bool FromXML( XmlElement root )
                {
                // The type and name attributes are read outside the try, so an element lacking
                // either throws out of FromXML. GetDeviceList turns that into its parse-error
                // message and a null list, and a non-numeric type throws FormatException the same
                // way.
                Type = Int32.Parse( root.Attributes["type"].Value );
                Name = root.Attributes["name"].Value;

                try
                    {
                    // state and newname are optional. GetElementsByTagName searches all
                    // descendants, so the first such element anywhere below root is used.
                    if ( root.GetElementsByTagName( "state" ).Count != 0 )
                        State = root.GetElementsByTagName( "state" )[0].InnerText;

                    if ( root.GetElementsByTagName( "newname" ).Count != 0 )
                        NewName = root.GetElementsByTagName( "newname" )[0].InnerText;
                    }
                catch ( Exception )
                    {
                    ;
                    }

                return true;
                }

            /// <summary>
            /// Writes only type and name: Type 2 with Name "dev" gives &lt;device type="2"
            /// name="dev"&gt; and &lt;/device&gt; on two lines. State and NewName are not written.
            /// </summary>
            public virtual string ToXMLString()
                {
                string str = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";
                str += "</device>";

                return str;
                }
            }

        public class ServerTCPDevice : ServerDevice
            {
            /// <summary>
            /// Listening port of a TCP device. It is 0 when the element is missing or fails to
            /// parse.
            /// </summary>
            public int Port;

            public ServerTCPDevice()
                {
                Type = (int)DEVICE_TYPE.DT_TCP;
                Port = 0;
                }

            public override bool FromXML( XmlElement root )
                {
                Type = Int32.Parse( root.Attributes["type"].Value );
                Name = root.Attributes["name"].Value;

                try
                    {
                    // A missing port sets 0. A non-numeric port throws, the catch sets 0, and
                    // state and newname are then not read.
                    if ( root.GetElementsByTagName( "port" ).Count != 0 )
                        Port = Int32.Parse( root.GetElementsByTagName( "port" )[0].InnerText );
                    else
                        Port = 0;

                    if ( root.GetElementsByTagName( "state" ).Count != 0 )
                        State = root.GetElementsByTagName( "state" )[0].InnerText;

                    if ( root.GetElementsByTagName( "newname" ).Count != 0 )
                        NewName = root.GetElementsByTagName( "newname" )[0].InnerText;
                    }
                catch ( Exception )
                    {
                    Port = 0;
                    }

                return true;
                }

            /// <summary>
            /// Adds a tab-indented port element: Port 7000 gives the line
            /// &lt;port&gt;7000&lt;/port&gt; between the device tags.
            /// </summary>
            public override string ToXMLString()
                {
                string str = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";
                str += "	<port>" + Port + "</port>\n";
                str += "</device>";

                return str;
                }
            }

        public class ServerModemDevice : ServerDevice
            {
            /// <summary>
            /// Serial settings whose defaults come from the constructor: COM1, 9600, 8 data bits,
            /// and StopBits 0 and Parity 2 kept as plain numbers.
            /// </summary>
            public string Port;
            public int Speed;
            public int DataBits;
            public int StopBits;
            public int Parity;
            /// <summary>
            /// Init strings, one per init element, which ToXMLString writes back in the same order.
            /// </summary>
            public List<string> Inits = new List<string>();

            public ServerModemDevice()
                {
                Type = (int)DEVICE_TYPE.DT_MODEM;
                Port = "COM1";
                Speed = 9600;
                DataBits = 8;
                StopBits = 0;
                Parity = 2;
                }

            public override bool FromXML( XmlElement root )
                {
                Type = Int32.Parse( root.Attributes["type"].Value );
                Name = root.Attributes["name"].Value;

                try
                    {
                    if ( root.GetElementsByTagName( "state" ).Count != 0 )
                        State = root.GetElementsByTagName( "state" )[0].InnerText;

                    // port, speed, databits, stopbits and parity are required, in this order. The
                    // first one missing or non-numeric throws into the silent catch, so the fields
                    // before it take new values and the rest, Inits and NewName included, keep
                    // their earlier values. For example, a missing speed leaves Speed at 9600 and
                    // Inits unchanged.
                    Port = root.GetElementsByTagName( "port" )[0].InnerText;
                    Speed = Int32.Parse( root.GetElementsByTagName( "speed" )[0].InnerText );
                    DataBits = Int32.Parse( root.GetElementsByTagName( "databits" )[0].InnerText );
                    StopBits = Int32.Parse( root.GetElementsByTagName( "stopbits" )[0].InnerText );
                    Parity = Int32.Parse( root.GetElementsByTagName( "parity" )[0].InnerText );

                    XmlNodeList ns = root.GetElementsByTagName( "init" );

                    // Cleared before refilling, so calling FromXML twice on one object does not
                    // accumulate init strings.
                    Inits.Clear();
                    for ( int i = 0; i < ns.Count; i++ )
                        Inits.Add( ns[i].InnerText );

                    if ( root.GetElementsByTagName( "newname" ).Count != 0 )
                        NewName = root.GetElementsByTagName( "newname" )[0].InnerText;
                    }
                catch ( Exception )
                    {
                    ;
                    }

                return true;
                }

            public override string ToXMLString()
                {
                string str = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";
                str += "	<port>" + Port + "</port>\n";
                str += "	<speed>" + Speed + "</speed>\n";
                str += "	<databits>" + DataBits + "</databits>\n";
                str += "	<stopbits>" + StopBits + "</stopbits>\n";
                str += "	<parity>" + Parity + "</parity>\n";
                for ( int i = 0; i < Inits.Count; i++ )
                    str += "	<init>" + Inits[i] + "</init>\n";
                str += "</device>";

                return str;
                }
            }

        /// <summary>
        /// Fields common to every connection entry from EnumConnections. GetConnectionsList picks a
        /// subclass from Type for per-type fields.
        /// </summary>
        public class ServerConnection
            {
            public int Id { get; set; }

            public int Type { get; set; }

            public string Device { get; set; }
            public string Address { get; set; }
            public string Module { get; set; }
            public string Activity { get; set; }
            public string ActivityStage { get; set; }
            public int ActivityStart { get; set; }
            /// <summary>
            /// Treats ActivityStart as seconds. Multiplying by 10,000,000 ticks gives a DateTime
            /// counted from year 1, and adding 1969 years moves its origin to 1 January 1970. For
            /// example, 0 gives "0:0:0 1/1/1970" and 3661 gives "1:1:1 1/1/1970". A negative value
            /// makes the DateTime constructor throw.
            /// </summary>
            public string TextActivityStart
                {
                get
                    {
                    // The product is computed as a long because of the 10000L factor, so large int
                    // values do not overflow before the conversion.
                    DateTime DT = new DateTime( ActivityStart * 10000L * 1000L );
                    DT = DT.AddYears( 1969 );
                    return DT.Hour + ":" + DT.Minute + ":" + DT.Second + " " + DT.Day + "/" + DT.Month + "/" + DT.Year;
                    }
                }
            public int CreateTime { get; set; }
            /// <summary>
            /// Same seconds-to-date conversion and unpadded format as TextActivityStart, applied to
            /// CreateTime.
            /// </summary>
            public string TextCreated
                {
                get
                    {
                    DateTime DT = new DateTime( CreateTime * 10000L * 1000L );
                    DT = DT.AddYears( 1969 );
                    return DT.Hour + ":" + DT.Minute + ":" + DT.Second + " " + DT.Day + "/" + DT.Month + "/" + DT.Year;
                    }
                }
            public int Sent { get; set; }
            public int SentTime { get; set; }
            /// <summary>
            /// Same conversion as TextActivityStart, applied to SentTime.
            /// </summary>
            public string TextSentTime
                {
                get
                    {
                    DateTime DT = new DateTime( SentTime * 10000L * 1000L );
                    DT = DT.AddYears( 1969 );
                    return DT.Hour + ":" + DT.Minute + ":" + DT.Second + " " + DT.Day + "/" + DT.Month + "/" + DT.Year;
                    }
                }
            public int Received { get; set; }
            public int ReceivedTime { get; set; }
            /// <summary>
            /// Same conversion as TextActivityStart, applied to ReceivedTime.
            /// </summary>
            public string TextReceivedTime
                {
                get
                    {
                    DateTime DT = new DateTime( ReceivedTime * 10000L * 1000L );
                    DT = DT.AddYears( 1969 );
                    return DT.Hour + ":" + DT.Minute + ":" + DT.Second + " " + DT.Day + "/" + DT.Month + "/" + DT.Year;
                    }
                }

            public ServerConnection()
                {
                Type = (int)CONNECTION_TYPE.CONNECTION_UNDEFINED;
                }
            /// <summary>
            /// Every attribute and element is required. The first one missing or unparsable shows a
            /// message box titled ServerConnection.FromXML and returns false, leaving the fields
            /// read before it set. Type comes from the t attribute and replaces the constructor's
            /// value.
            /// </summary>
            public virtual bool FromXML( XmlElement root )
                {
                try
                    {
                    Id = Int32.Parse( root.Attributes["id"].Value );
                    Type = Int32.Parse( root.Attributes["t"].Value );
                    Device = root.GetElementsByTagName( "d" )[0].InnerText;
                    Address = root.GetElementsByTagName( "a" )[0].InnerText;
                    Module = root.GetElementsByTagName( "m" )[0].InnerText;
                    Activity = root.GetElementsByTagName( "aty" )[0].InnerText;
                    ActivityStage = root.GetElementsByTagName( "as" )[0].InnerText;
                    ActivityStart = Int32.Parse( root.GetElementsByTagName( "strt" )[0].InnerText );
                    CreateTime = Int32.Parse( root.GetElementsByTagName( "crtt" )[0].InnerText );
                    Sent = Int32.Parse( root.GetElementsByTagName( "snt" )[0].InnerText );
                    SentTime = Int32.Parse( root.GetElementsByTagName( "sntt" )[0].InnerText );
                    Received = Int32.Parse( root.GetElementsByTagName( "rcd" )[0].InnerText );
                    ReceivedTime = Int32.Parse( root.GetElementsByTagName( "rcdt" )[0].InnerText );
                    }
                catch ( Exception e )
                    {
                    System.Windows.MessageBox.Show( e.Message, "ServerConnection.FromXML" );
                    return false;
                    }

                return true;
                }

            /// <summary>
            /// Returns an empty string; none of the connection classes here write XML.
            /// </summary>
            public virtual string ToXMLString()
                {
                return "";
                }
            }

        public class ServerDeviceConnection : ServerConnection
            {
            public int Serial { get; set; }
            public int DeviceType { get; set; }
            /// <summary>
            /// Display names for DeviceType codes. Codes not listed, such as 8 or 52, give the
            /// undefined text.
            /// </summary>
            public string TextDeviceType
                {
                get
                    {
                    switch ( DeviceType )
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
                        }
                    return "Не определенно";
                    }
                }
            public int ClientType { get; set; }
            /// <summary>
            /// Codes 14 and 15 name the RMI and PG client types, the same values that ConnectServer
            /// sends and _ConnectionLost checks.
            /// </summary>
            public string TextClientType
                {
                get
                    {
                    switch ( ClientType )
                        {
                        case 0:
                            return "Неизвестно";
                        case 1:
                            return "Модуль CDMA";
                        case 2:
                            return "Модуль GSM";
                        case 3:
                            return "ПЦН Мираж";
                        case 4:
                            return "ПЦН Сибирь";
                        case 5:
                            return "Конфигуратор Мираж";
                        case 6:
                            return "Конфигуратор Сибирь";
                        case 7:
                            return "Модуль Ethernet";
                        case 8:
                            return "Модуль STM";
                        case 9:
                            return "Модуль GSM1";
                        case 10:
                            return "Модуль GSM2";
                        case 11:
                            return "Модуль CDMA1";
                        case 12:
                            return "Модуль CDMA2";
                        case 13:
                            return "Модуль USB";
                        case 14:
                            return "Клиент RMI";
                        case 15:
                            return "Клиент PG";
                        }
                    return "Не известно";
                    }
                }
            public int Network { get; set; }
            public int ChannelType { get; set; }
            /// <summary>
            /// Unlisted values get the same text as SCT_UNDEFINED.
            /// </summary>
            public string TextChannelType
                {
                get
                    {
                    switch ( ChannelType )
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
                        }
                    return "неопределен";
                    }
                }
            public string Firmware { get; set; }

            public ServerDeviceConnection()
                : base()
                {
                Type = (int)CONNECTION_TYPE.CONNECTION_DEVICE;
                }

            /// <summary>
            /// Declared virtual rather than override, so it hides the base method. It runs when
            /// called through a ServerDeviceConnection reference, as GetConnectionsList does, while
            /// a call through a ServerConnection reference parses only the base fields.
            /// </summary>
            public virtual bool FromXML( XmlElement root )
                {
                // Base fields are parsed first. A base failure, already shown in its own message
                // box, stops the parse here.
                if ( !base.FromXML( root ) )
                    return false;

                try
                    {
                    Serial = Int32.Parse( root.GetElementsByTagName( "srl" )[0].InnerText );
                    DeviceType = Int32.Parse( root.GetElementsByTagName( "dt" )[0].InnerText );
                    Network = Int32.Parse( root.GetElementsByTagName( "ntk" )[0].InnerText );
                    ChannelType = Int32.Parse( root.GetElementsByTagName( "ch" )[0].InnerText );
                    Firmware = root.GetElementsByTagName( "fw" )[0].InnerText;
                    }
                catch ( Exception e )
                    {
                    System.Windows.MessageBox.Show( e.Message, "ServerDeviceConnection.FromXML" );
                    return false;
                    }

                return true;
                }
            }

        public class ServerClientConnection : ServerConnection
            {
            /// <summary>
            /// A client-type code with its own meaning, separate from
            /// ServerDeviceConnection.ClientType. Only 0 and 1 have names.
            /// </summary>
            public int ClientType { get; set; }
            public string TextClientType
                {
                get
                    {
                    switch ( ClientType )
                        {
                        case 0:
                            return "Пробный сервисный модуль";
                        case 1:
                            return "Монитор";
                        }
                    return "не известный клиент";
                    }
                }
            public string Version { get; set; }
            public string User { get; set; }

            public ServerClientConnection()
                : base()
                {
                Type = (int)CONNECTION_TYPE.CONNECTION_CLIENT;
                }

            /// <summary>
            /// Overrides the base parse, so it runs through either reference type. sft, clnt and u
            /// are required after the base fields.
            /// </summary>
            public override bool FromXML( XmlElement root )
                {
                if ( !base.FromXML( root ) )
                    return false;

                try
                    {
                    Version = root.GetElementsByTagName( "sft" )[0].InnerText;
                    ClientType = Int32.Parse( root.GetElementsByTagName( "clnt" )[0].InnerText );
                    User = root.GetElementsByTagName( "u" )[0].InnerText;
                    }
                catch ( Exception e )
                    {
                    System.Windows.MessageBox.Show( e.Message, "ServerClientConnection.FromXML" );
                    return false;
                    }

                return true;
                }
            }

        /// <summary>
        /// Has no fields of its own. It lets GetConnectionsList give type-3 connections a separate
        /// class while parsing only the base fields.
        /// </summary>
        public class ServerPGConnection : ServerConnection
            {
            public ServerPGConnection()
                : base()
                {
                }
            }
        }
    }
