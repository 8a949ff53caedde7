/*
 * Packs client requests into flat byte buffers, sends them through an RMI protocol stack provided
 * by the SLib COM object, and turns the replies into .NET values and lists of objects parsed from
 * XML. Init must run first: it creates the SLib object, the TCP device and the method table shared
 * with the server. ConnectServer then layers a stream, the MSRV protocol and the RMI protocol on
 * top, and only after that do the wrapper methods work. Each wrapper puts scalars at fixed offsets
 * and puts text or byte arrays as a size DWORD followed by an unmanaged pointer. It then calls
 * _Call, which writes results back into the same buffer, and reads its outputs from known offsets.
 * The server reaches the client through _Invoke and _ConnectionLost; _ConnectionLost frees the
 * protocol objects and restarts the program.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;

using System.Xml.XPath;
using System.Windows;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;


/// <summary>
/// обертка RMI вызовов, через которые осуществляется взаимодействие клиента с сервером ПЦН
/// </summary>
namespace ActivityMonitor01
{
	/// <summary>
	/// Implements both callback interfaces so SLib can call back into one instance. The TCP device
	/// gets it as its listener in Init, and the RMI protocol gets it as its receiver in
	/// ConnectServer. All protocol objects live in this instance's fields, so Init, ConnectServer
	/// and the wrappers must be called on the same object, in that order.
	/// </summary>
	public class ServerRMIDefs : SLibDLLLib.ITCPDeviceListener, SLibDLLLib.IRMIReceiver
	{
		// поля для работы с сервером по сети
		public SLibDLLLib.ICSLIB01 SLib;
		public SLibDLLLib.ITCPDevice Server;	// интерфейс объекта "Подключение к серверу"
		/// <summary>
		/// Stream to the server address and port, created by ConnectServer. The device connects
		/// through its handle, and the MSRV protocol is bound to that handle.
		/// </summary>
		public SLibDLLLib.ITCPStream ServerStream;
		/// <summary>
		/// MSRV protocol over ServerStream. ConnectServer builds it, performs the password
		/// handshake on it, and then wraps it in ServerRMI.
		/// </summary>
		public SLibDLLLib.IMSRVProto ServerMSRV;
		/// <summary>
		/// Every wrapper calls through this protocol with _Call. It is null until ConnectServer
		/// succeeds, so an earlier call throws NullReferenceException inside the wrapper's try and
		/// returns that wrapper's general error code (-1 or 1).
		/// </summary>
		public SLibDLLLib.IRMIProto ServerRMI;
		/// <summary>
		/// Method table built by Init. Its handle is given to the RMI protocol, and the names
		/// passed to _Call are the ones declared here.
		/// </summary>
		public SLibDLLLib.IRMIInterface ServerInterface;
		/// <summary>
		/// Stored at the start of ConnectServer, before anything can fail, so it holds the last
		/// port tried even when the connection did not succeed.
		/// </summary>
		public int ServerPort;

		/// <summary>
		/// Filled by GetVersion from the server's reply; the three fields stay 0 until a GetVersion
		/// call succeeds.
		/// </summary>
		public UInt16 Version_Major = 0;
		public UInt16 Version_Minor = 0;
		public UInt16 Version_Build = 0;

		/// <summary>
		/// Record type of the argument passed to the OnEventNotification callback.
		/// </summary>
		public class EventNotification
		{
			public DateTime Time {get; set; }
			public UInt32 ThreadId { get; set; }

			public String ObjectType { get; set; }
			public String EventType { get; set; }
			public String ObjectName { get; set; }
			
			public String Notification { get; set; }
		}

		/// <summary>
		/// Callback signatures the owner can hook. _Invoke raises OnNotification with the decoded
		/// message text.
		/// </summary>
		public delegate void _OnNotification( string Notification );
		public delegate bool _OnUseConnection( UInt32 ModuleCookie, UInt32 ConnectionId, UInt32 Serial, string Version,
												UInt32 BaseVersion, bool New, Int32 ConnectionType );
		public delegate void _OnUsedConnectionLost( UInt32 ModuleCookie, UInt32 ConnectionId );
		public delegate void _OnEventNotification( EventNotification Notification );

		/// <summary>
		/// These are null until a subscriber assigns them. When OnNotification is null, _Invoke
		/// returns before it copies any call data.
		/// </summary>
		public _OnNotification OnNotification = null;
		public _OnUseConnection OnUseConnection = null;
		public _OnUsedConnectionLost OnUsedConnectionLost = null;
		public _OnEventNotification OnEventNotification = null;

		public MainWindow Main; // для вызывающего окна

        /// <summary>
        /// Each Put/Get helper writes or reads one field at Offs and returns the offset just past
        /// it, so calls chain as offs = Put…(…, offs, …). BitConverter uses the machine's byte
        /// order, which is little-endian on x86 and x64. A field that would run past the end of the
        /// buffer throws, and the calling wrapper's catch turns that into its general error code.
        /// </summary>
        public Int32 PutByte(ref byte[] OutStruct, Int32 Offs, Byte Value)
        {
            OutStruct[Offs] = Value;
            return Offs + 1;
        }

        public Int32 GetByte(ref byte[] InStruct, Int32 Offs, ref Byte Value)
        {
            Value = InStruct[Offs];
            return Offs + 1;
        }

        /// <summary>
        /// Two-byte field. Example: 0x0102 at offset 4 puts 0x02 at byte 4 and 0x01 at byte 5 on a
        /// little-endian machine, and the helper returns 6.
        /// </summary>
        public Int32 PutWORD(ref byte[] OutStruct, Int32 Offs, UInt16 Value)
        {
            System.Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 2);
            return Offs + 2;
        }

        public Int32 GetWORD(ref byte[] InStruct, Int32 Offs, ref UInt16 Value)
        {
            Value = BitConverter.ToUInt16(InStruct, Offs);
            return Offs + 2;
        }

        public Int32 PutDWORD(ref byte[] OutStruct, Int32 Offs, UInt32 Value)
        {
            System.Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 4);
            return Offs + 4;
        }

        public Int32 GetDWORD(ref byte[] InStruct, Int32 Offs, ref UInt32 Value)
        {
            Value = BitConverter.ToUInt32(InStruct, Offs);
            return Offs + 4;
        }

        /// <summary>
        /// Eight-byte field. GetConnectionStats uses it for the two time slots in its 28-byte
        /// buffer.
        /// </summary>
        public Int32 PutLONGLONG(ref byte[] OutStruct, Int32 Offs, UInt64 Value)
        {
            System.Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 8);
            return Offs + 8;
        }

        public Int32 GetLONGLONG(ref byte[] InStruct, Int32 Offs, ref UInt64 Value)
        {
            Value = BitConverter.ToUInt64(InStruct, Offs);
            return Offs + 8;
        }

        public Int32 PutFLOAT(ref byte[] OutStruct, Int32 Offs, float Value)
        {
            System.Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 4);
            return Offs + 4;
        }

        public Int32 GetFLOAT(ref byte[] InStruct, Int32 Offs, ref float Value)
        {
            Value = BitConverter.ToSingle(InStruct, Offs);
            return Offs + 4;
        }

        public Int32 PutDOUBLE(ref byte[] OutStruct, Int32 Offs, double Value)
        {
            System.Array.Copy(BitConverter.GetBytes(Value), 0, OutStruct, Offs, 8);
            return Offs + 8;
        }

        public Int32 GetDouble(ref byte[] InStruct, Int32 Offs, ref double Value)
        {
            Value = BitConverter.ToDouble(InStruct, Offs);
            return Offs + 8;
        }

        /// <summary>
        /// Encodes a byte array as two DWORDs: its length at SizeOffs and, at Offs, the address of
        /// an unmanaged copy allocated through SLib. It returns Offs + 4, the end of the pointer
        /// field. When SizeOffs sits just before Offs, the next field therefore follows directly.
        /// Example: size at 10, pointer at 14, return value 18.
        /// </summary>
        public Int32 PutVector(ref byte[] OutStruct, Int32 Offs, Int32 SizeOffs, byte[] Vector)
        {
            PutDWORD(ref OutStruct, SizeOffs, (UInt32)Vector.Length);
            UInt32 vaddr;
            SLib._AllocMemory((UInt32)Vector.Length, out vaddr);
            // An empty array skips the copy, because Vector[0] would throw. The length field is
            // then 0 and the address points to a zero-length allocation.
            if (Vector.Length > 0) SLib._SetMemory(vaddr, ref Vector[0], 0, (UInt32)Vector.Length);
            PutDWORD(ref OutStruct, Offs, vaddr);
            return Offs + 4;
        }

        /// <summary>
        /// Reverse of PutVector. It reads the length at SizeOffs and the 32-bit address at Offs,
        /// widens the address to IntPtr, and copies that many bytes from unmanaged memory into a
        /// new array. Failures are not caught here; they reach the calling wrapper.
        /// </summary>
        public Int32 GetVector(ref byte[] InStruct, Int32 Offs, Int32 SizeOffs, ref byte[] Vector)
        {
            UInt32 vsize = 0;
            GetDWORD(ref InStruct, SizeOffs, ref vsize);
            UInt32 vaddr = 0;
            GetDWORD(ref InStruct, Offs, ref vaddr);
            Vector = new byte[vsize];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)vaddr, Vector, 0, (Int32)vsize);
            return Offs + 4;
        }

        /// <summary>
        /// Same layout as PutVector, for text. The string is encoded as UTF-16LE, two zero bytes
        /// are appended, and the size written counts them. Example: "ab" gives 4 bytes of text, a
        /// size of 6 and a 6-byte allocation whose bytes 4 and 5 hold the terminator.
        /// </summary>
        public Int32 PutString(ref byte[] OutStruct, Int32 Offs, Int32 SizeOffs, string Str)
        {
            byte[] data = System.Text.Encoding.Unicode.GetBytes(Str);
            PutDWORD(ref OutStruct, SizeOffs, (UInt32)(data.Length + 2));
            UInt32 addr;
            SLib._AllocMemory((UInt32)(data.Length + 2), out addr);
            // For an empty string only the terminator is written, so the size field is 2.
            if (data.Length > 0) SLib._SetMemory(addr, ref data[0], 0, (UInt32)(data.Length));
            byte[] zero = new byte[2];
            zero[0] = 0;
            zero[1] = 0;
            SLib._SetMemory(addr, ref zero[0], (UInt32)(data.Length), 2);
            PutDWORD(ref OutStruct, Offs, addr);
            return Offs + 4;
        }

        /// <summary>
        /// Reads the size and address as GetVector does and decodes all size bytes as UTF-16. A
        /// terminator counted in the size therefore ends up as a trailing '\0' in Str. Copy and
        /// decode failures are swallowed. If only the copy fails, Str becomes size/2 NUL characters
        /// from the zeroed array; if decoding fails, Str keeps its previous value.
        /// </summary>
        public Int32 GetString(ref byte[] InStruct, Int32 Offs, Int32 SizeOffs, ref string Str)
        {
            UInt32 size = 0;
            GetDWORD(ref InStruct, SizeOffs, ref size);
            UInt32 addr = 0;
            GetDWORD(ref InStruct, Offs, ref addr);
            byte[] ustr = new byte[size];
            try
            {
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)addr, ustr, 0, (Int32)size);
            }
            catch (Exception e) { };
            try
            {
                Str = System.Text.Encoding.Unicode.GetString(ustr, 0, (Int32)size);
            }
            catch (Exception e) { };
            return Offs + 4;
        }


        /// <summary>
        /// Same as GetString, but decodes through Windows code page 1251, one character per byte.
        /// The trailing-terminator behaviour and the swallowed failures are the same.
        /// </summary>
        public Int32 GetAString(ref byte[] InStruct, Int32 Offs, Int32 SizeOffs, ref string Str)
        {
            UInt32 size = 0;
            GetDWORD(ref InStruct, SizeOffs, ref size);
            UInt32 addr = 0;
            GetDWORD(ref InStruct, Offs, ref addr);
            byte[] ustr = new byte[size];
            try
            {
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)addr, ustr, 0, (Int32)size);
            }
            catch (Exception e) { };
            try
            {
                Str = System.Text.Encoding.GetEncoding(1251).GetString(ustr, 0, (Int32)size);
            }
            catch (Exception e) { };
            return Offs + 4;
        }


		// инициализация
		public bool Init( SLibDLLLib.ISLIBEventLogger Logger )
		{
			try
			{
				Exception threadError = null;
				// The COM object is created on a new MTA thread, and the caller blocks on Join. A
				// creation error is carried out through threadError and rethrown, so the catch
				// below reports it like any other failure.
				Thread ClientThread = new Thread(() =>
				{
					try
					{
						// Creates the SLib class from its CLSID; this fails here if the class
						// cannot be created on this machine.
						SLib = (SLibDLLLib.CSLIB01)System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("905A46A9-4982-468D-A5D2-9C8135FD1D64")));
					}
					catch (Exception ex)
					{
						threadError = ex;
					}
				});
				ClientThread.SetApartmentState(ApartmentState.MTA);
				ClientThread.Start();
				ClientThread.Join();
				if (threadError != null) throw threadError;
			}
			catch (Exception e)
			{
				// Reached on any failure in the thread or in starting it. Init returns false
				// before the TCP device exists, so Server stays null.
				MessageBox.Show("Не удалось инициализировать SLIB");
				return false;
			}
			
			// создаем подключение к серверу
			try
			{
				SLib._SetEventLogger(Logger); // установили логгер
				// Passing this registers the instance as the device's listener, which is how
				// _IncomingConnection and _ConnectionLost get called for this device.
				SLib._CreateTCPDevice("<config><name>Server</name></config>", this, 0, out Server);
			}
			catch (Exception e)
			{
				MessageBox.Show("Не удалось инициализировать сетевое подключение");
				return false;
			}

			// регистрируем интерфейс главного объекта
			try
			{
				// Declares the methods shared with the server. For each name, the parameters are
				// declared in the same order as the fields that the matching wrapper packs into
				// its buffer. Each vector entry directly follows a scalar, matching the
				// size-DWORD-then-pointer layout of PutVector and PutString. Keep a declaration
				// and its wrapper's offsets in step when changing either.
				SLib._CreateRMIInterface("Common", out ServerInterface);

				Int32 roffs;
				SLibDLLLib.IRMIMethod method;

				// метод GetVersion версии сервера
				ServerInterface._CreateMethod("GetVersion", out method);
				// Three entries, one for each of the three WORDs that GetVersion reads back from
				// its 6-byte buffer.
				method._AddScalarParam(1, 0, 1, out roffs);
				method._AddScalarParam(1, 0, 1, out roffs);
				method._AddScalarParam(1, 0, 1, out roffs);				

				// метод Authorize(тип клиента, версия клиента, пользователь, пароль)
				ServerInterface._CreateMethod("Authorize", out method);
				// Eight entries for Authorize's 24-byte buffer: four WORD header fields, then a
				// size and pointer pair for the user and another for the password.
				method._AddScalarParam(1, 1, 0, out roffs); // тип клиента
				method._AddScalarParam(1, 1, 0, out roffs); // версия major
				method._AddScalarParam(1, 1, 0, out roffs); // версия minor
				method._AddScalarParam(1, 1, 0, out roffs); // версия build
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(4, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(6, 1, 0, out roffs);

				// метод EnumDevices(Result, List) - перечень устройств
				ServerInterface._CreateMethod("EnumDevices", out method);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddVectorParam(0, 0, 1, out roffs);

				// метод EnumConnections(Result, List) - перечень соединений
				ServerInterface._CreateMethod("EnumConnections", out method);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddVectorParam(0, 0, 1, out roffs);

				// (CL) метод NotifyClient(string msg)
				ServerInterface._CreateMethod("NotifyClient", out method);
				// NotifyClient is the fifth method declared, and its buffer shape (size DWORD at
				// 0, pointer at 4) is what case 4 in _Invoke decodes. If the index counts
				// declarations from zero, inserting a method above this point would shift the
				// index that _Invoke sees.
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);

				// метод GetConnectionStats
				ServerInterface._CreateMethod("GetConnectionStats", out method);
				// Five entries for GetConnectionStats' 28-byte buffer: the connection id as input,
				// then two counts and two 8-byte times as outputs.
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddScalarParam(3, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddScalarParam(3, 0, 1, out roffs);

				// метод CreateDevice (входные params, выходной код завершения)
				ServerInterface._CreateMethod("CreateDevice", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				
				// метод StartDevice (входной name, выходной код завершения)
				ServerInterface._CreateMethod("StartDevice", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				
				// метод StopDevice (входной name, выходной код завершения)
				ServerInterface._CreateMethod("StopDevice", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				
				// метод DeleteDevice (входной name, выходной код завершения)
				ServerInterface._CreateMethod("DeleteDevice", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				
				// метод ConfigDevice (входной params, выходной код завершения)
				ServerInterface._CreateMethod("ConfigDevice", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод ConnectModule (входной name, cookie)
				ServerInterface._CreateMethod("ConnectModule", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);


				// метод DisconnectModule (входной cookie)
				ServerInterface._CreateMethod("DisconnectModule", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				
				// метод UseConnection (входные данные, выходной код завершения)
				ServerInterface._CreateMethod("UseConnection", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(3, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);

				// метод UsedConnectionSend (данные для отправки, код завершения)
				ServerInterface._CreateMethod("UsedConnectionSend", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(0, 1, 0, out roffs);
				method._AddScalarParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(4, 1, 0, out roffs);	
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод UsedConnectionCmd (данные для отправки, код завершения)
				ServerInterface._CreateMethod("UsedConnectionCmd", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(0, 1, 0, out roffs);
				method._AddScalarParam(0, 1, 0, out roffs);
				method._AddScalarParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(5, 1, 0, out roffs);	
				method._AddScalarParam(2, 0, 1, out roffs);
				
				// метод UsedConnectionRead (данные из соединения, код завершения)
				ServerInterface._CreateMethod("UsedConnectionRead", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				// The output entries match the fields UsedConnectionRead reads back. The input
				// after the vector is the slot the wrapper fills with 3000 and skips on read-back.
				method._AddScalarParam(0, 0, 1, out roffs);
				method._AddScalarParam(0, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddVectorParam(4, 0, 1, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				
				// метод UsedConnectionRelease	(закрытие соединения, код завершения)
				ServerInterface._CreateMethod("UsedConnectionRelease", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод UsedConnectionLost	(потеря соединения, код завершения)
				ServerInterface._CreateMethod("UsedConnectionLost", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод UsedConnectionSetActivity (метод установки текущей активности в соединении)
				ServerInterface._CreateMethod("UsedConnectionSetActivity", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(4, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод UsedConnectionSetActivityStage (метод установки стадии активности)
				ServerInterface._CreateMethod("UsedConnectionSetActivityStage", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод ConnectToDevice (метод установки соединения с устройством)
				ServerInterface._CreateMethod("ConnectToDevice", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(1, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(3, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(6, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(8, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);		

				// метод UserAdded (добавление пользователя)
				ServerInterface._CreateMethod("UserAdded", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);

				// метод UserRemoved (удаление пользователя)
				ServerInterface._CreateMethod("UserRemoved", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);

				// метод GetPostgre (строка соединения, пользователь, пароль)
				ServerInterface._CreateMethod("GetPostgre", out method);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddVectorParam(0, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddVectorParam(2, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddVectorParam(4, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод GetSysLog
				ServerInterface._CreateMethod("GetSysLog", out method);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddVectorParam(0, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод SetSysLog (slib, device, stream, msrv,  rmi, pgmsrv, msrvpg)
				ServerInterface._CreateMethod("SetSysLog", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод GetSysLogStats
				ServerInterface._CreateMethod("GetSysLogStats", out method);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddVectorParam(0, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод CleanLog
				ServerInterface._CreateMethod("CleanLog", out method);
				method._AddScalarParam(2, 0, 1, out roffs);

				// set monitor log
				ServerInterface._CreateMethod("SetMonitorLog", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(0, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// event notification
				ServerInterface._CreateMethod("EventNotify", out method);
				method._AddScalarParam(3, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(4, 1, 0, out roffs);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddVectorParam(6, 1, 0, out roffs);

				// метод SetNotifications - установка/удаление флажка получения уведомлений
				ServerInterface._CreateMethod("SetNotifications", out method);
				// One input flag and one output result, matching the 8-byte buffer used by
				// SetNotifications and SetEventNotifications.
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);

				// метод SetEventNotifications - установка/удаление флажка получения уведомлений о событиях
				ServerInterface._CreateMethod("SetEventNotifications", out method);
				method._AddScalarParam(2, 1, 0, out roffs);
				method._AddScalarParam(2, 0, 1, out roffs);
			}
			catch (Exception e)
			{
				// A failure in any declaration lands here. ServerInterface may then be partly
				// built, and Init still returns false.
				MessageBox.Show("Не удалось инициализировать главный интерфейс");
				return false;
			}
			
			return true;
		}

		public bool InitPGRouter( Int32 Port )
		{
			return true;
		}
		// открытие сетевого подключения к серверу
		public bool ConnectServer( string Address, Int32 Port, string ConnectionPassword )
		{
			// Requires a successful Init, because Server, SLib and ServerInterface are used
			// without checks. A null field throws inside the try and is reported as a failed
			// connection.
			ServerPort = Port;

			try
			{
				// The stream is created on the device's handle, and then the device is told to
				// connect that stream. Both calls take SLib handles rather than the interface
				// objects.
				UInt32 dev;
				Server._GetHandle(out dev);
				// создание подключения
				SLib._CreateTCPStream(dev, Address, Port, 0, out ServerStream );

				UInt32 stream;
				ServerStream._GetHandle(out stream);
				((SLibDLLLib.IMediaDevice)(Server))._Connect(stream);
			}
			catch (Exception e)
			{
				MessageBox.Show("Не удалось подключиться к серверу");
				return false;
			}


			// после открытия соединения устанавливаем типовой протокл MSRV
			try
			{
				// Builds the protocol stack on the connected stream. First comes MSRV over the
				// stream and a handshake with ConnectionPassword. Next it announces client type
				// 14, the same value _ConnectionLost tests for. Last it creates RMI over MSRV with
				// ServerInterface's method table and this as receiver, so calls from the server
				// reach _Invoke.
				UInt32 stream;
				ServerStream._GetHandle(out stream);
				SLib._CreateMSRVProto(888, ConnectionPassword, 17, stream, 0, out ServerMSRV );
				ServerMSRV._ConnectDevice(888, ConnectionPassword, 15000);

				Int32 ret = 0;
				ServerMSRV._SendClientType(out ret, 14, 15000);
				// после того, как сервер ответил, мы отдаем msrv протокол
				UInt32 msrv, minter;
				ServerMSRV._GetHandle(out msrv);
				ServerInterface._GetHandle(out minter);
				SLib._CreateRMIProto(msrv, minter, this, 0, out ServerRMI);
			}
			catch (Exception e)
			{
				MessageBox.Show("Не удалось получить интерфейс сервера");
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Local filter checked first in _Invoke. Unlike SetNotifications it tells the server
		/// nothing: calls still arrive and are dropped.
		/// </summary>
		public bool AcceptNotification = true; // true-принимать нотификации, false-не принимать

		// закрытие и очистка ресурсов, связанных с сетью и SLIB
		public void Dispose()
		{
			// Releases and then destroys the TCP device by its handle. ServerStream, ServerMSRV
			// and ServerRMI are not touched by this method.
			if (Server != null)
			{
				UInt32 server;
				Server._GetHandle(out server);	SLib._ReleaseDevice(server, 0);
				SLib._DestroyDevice(server, 0);
			}
		}

		// ITCPDeviceListener ---------------------------------------------------------------------------------------------------
		public void _IncomingConnection(SLibDLLLib.ITCPDevice Device, SLibDLLLib.ITCPStream Stream)
		{
			// Called by the device for a newly accepted stream. It only reads the device and
			// stream handles, and an exception from either shows a message box with the exception
			// text.
			try
			{
				UInt32 dev;
				Server._GetHandle(out dev);
				UInt32 stream;
				Stream._GetHandle(out stream);
			}
			catch (Exception e)
			{
				MessageBox.Show("Ошибка создания PG подключения: " + e.Message);
			}
		}

		/// <summary>
		/// Runs when a stream of this listener's device is lost. Under PGClientLocker it finds the
		/// MSRV protocol bound to the stream, reads the client type announced on it, and releases
		/// one reference. For type 14 it also frees the RMI protocol on the stream and that
		/// protocol's own MSRV; for type 15 on Server it frees the PG router. It then starts a new
		/// copy of the program and kills this process.
		/// </summary>
		public void _ConnectionLost(SLibDLLLib.ITCPDevice Device, SLibDLLLib.ITCPStream Stream)
		{
			lock (PGClientLocker)
			{
				Int32 clientType = 0;
				UInt32 stream;
				Stream._GetHandle(out stream);
				SLibDLLLib.IMSRVProto msrvProto;
				SLib._GetMSRVProtoSTREAM(stream, 0, out msrvProto);
				// A stream with no MSRV protocol skips all the cleanup and goes straight to the
				// restart.
				if (msrvProto != null)
				{
					UInt32 msrv;
					msrvProto._GetHandle(out msrv);
					msrvProto._getClientType(out clientType);
					SLib._ReleaseMSRVProto(msrv, 0);

					// клиент RMI
					if (clientType == 14)
					{
						SLibDLLLib.IRMIProto rmiProto;
						// The RMI protocol's own MSRV is fetched from the protocol object, so both
						// handles are known before either is destroyed. Each object is released
						// before it is destroyed.
						SLib._GetRMIProtoSTREAM(stream, 0, out rmiProto);
						SLibDLLLib.IMSRVProto rmiMsrv;
						rmiProto._getProto(out rmiMsrv);
						UInt32 rmi;
						rmiProto._GetHandle(out rmi);
						UInt32 proto;
						rmiMsrv._GetHandle(out proto);
						SLib._ReleaseRMIProto(rmi, 0);
						SLib._ReleaseRMIProto(rmi, 0);
						SLib._DestroyRMIProto(rmi, 0);
						SLib._ReleaseMSRVProto(proto, 0);
						SLib._DestroyMSRVProto(proto, 0);
					}

					// клиент PG
					if (clientType == 15 && Device == Server)
					{
						SLibDLLLib.IPGMSRVRouter router;
						// Runs only when the lost stream belongs to Server. A null router means
						// none was attached, and the router cleanup is skipped.
						SLib._GetConnectedPGMSRVRouter(stream, 0, out router);
						if (router != null)
						{
							UInt32 routerHandle;
							router._GetHandle(out routerHandle);
							SLib._ReleasePGMSRVRouter(routerHandle);
							SLib._DestroyPGMSRVRouter(routerHandle);
						}
					}
				}
			}

			// перезапуск приложения после потери связи с сервером
			RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Mirevel\\Energo\\2.1");
			// The install directory is read from a key under HKEY_LOCAL_MACHINE. Without the key
			// the method only shows an error and returns, so this process keeps running with the
			// lost connection.
			if (key == null)
			{
				MessageBox.Show("Необходимо переустановить сервер", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			string directory = (string)key.GetValue("Directory");
			// The path is wrapped in quotes so that a directory containing spaces stays one file
			// name.
			string path = "\"" + directory + "\\ActivityMonitor01.exe\"";
			Process started = Process.Start(path);
			if (started == null)
			{
				MessageBox.Show("Не удалось запустить администратор", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			// Kill ends this process at once, so no code after it runs and Dispose is not reached
			// on this path.
			Process current = Process.GetCurrentProcess();
			current.Kill();
		}

		// IRMIReceiver ---------------------------------------------------------------------------------------------------
		public void _Invoke(UInt32 Address, UInt16 Port, int MethodIdx, ref byte Data, int Size)
		{
			// Handles calls the server makes to this client. With AcceptNotification off or no
			// OnNotification subscriber, it returns without touching Data. Otherwise it copies
			// Size bytes from the caller's memory into an array and decodes them by method index.
			// It then copies the array back, so anything written during decoding reaches the
			// caller's buffer. Every exception is swallowed.
			if (!AcceptNotification) return;
			if (OnNotification == null) return;

			try
			{
				byte[] arr = new byte[Size];

				unsafe
				{
					// fixed pins Data so the pointer stays valid during the copy. This needs the
					// project built with unsafe code allowed.
					fixed (byte* ptr = &Data)
					{
						System.Runtime.InteropServices.Marshal.Copy(new IntPtr(ptr), arr, 0, Size);
					}
				};

				switch (MethodIdx)
				{
				// The message text is read as size at offset 0 and pointer at offset 4 and decoded
				// from code page 1251. Any other index skips the switch, and the array is copied
				// back unchanged.
				case 4: // Notification
					{
						string Msg = "";
						GetAString(ref arr, 4, 0, ref Msg);
						if (OnNotification != null)
							OnNotification(Msg);
					}
					break;
				}

				unsafe
				{
					fixed (byte* ptr = &Data)
					{
						// Writes the possibly modified array back over the same Size bytes it was
						// copied from.
						System.Runtime.InteropServices.Marshal.Copy(arr, 0, new IntPtr(ptr), Size);
					}
				};
				
			}
			catch (Exception e) { };
		}

		//---------------------------------------------------------------------------------------------------
		// преобразование кода ошибки сервера в строку
		public string ErrorToString( int Err )
		{
			// Maps server result codes 0 to 8 to text, and anything else gets the default text.
			// That includes the -1 and -2 that wrappers such as CreateDevice return for local
			// failures. The 1 and 2 that ConnectModule, DisconnectModule, ConnectToDevice and the
			// UsedConnection wrappers return on local failure map to the unknown-error and
			// access-denied texts.
			switch (Err)
			{
			case 0: return "OK";
			case 1: return "Неизвестная ошибка";
			case 2: return "Отказано в доступе";
			case 3: return "Устройство не найдено";
			case 4: return "Устройство уже существует";
			case 5: return "Устройство уже запущено";
			case 6: return "Устройство еще запущено";
			case 7: return "Устройство уже остановлено";
			case 8: return "Ошибка инерпретации XML";
			default: return "не известная ошибка";
			}
		}

		//---------------------------------------------------------------------------------------------------
		// метод для получения версии сервера
		// 0 - ок
		// -1 - общая ошибка
		public int GetVersion()
		{
			// The reply fills the 6-byte buffer with three WORDs at offsets 0, 2 and 4, which are
			// stored in the Version_* fields. Only -1 is returned on failure, so a denied call is
			// not told apart here.
			byte[] buffer = new byte[6];
			try
			{
				ServerRMI._Call("GetVersion", ref buffer[0], buffer.Length);
				Int32 offs = 0;
				offs = GetWORD(ref buffer, offs, ref Version_Major);
				offs = GetWORD(ref buffer, offs, ref Version_Minor);
				offs = GetWORD(ref buffer, offs, ref Version_Build);
			}
			catch (Exception e)
			{
				return -1;
			}
			return 0;
		}
		//---------------------------------------------------------------------------------------------------
		// метод для авторизации
		// 0 - ок
		// -1 - общая ошибка 
		// -2 - отказано в доступе
		public Int32 Authorize( Int32 ClientType, Int32 Version_Major, Int32 Version_Minor, Int32 Version_Build, string User, String Password )
		{
			// Buffer layout, 24 bytes: client type, major, minor and build as WORDs at 0 to 7;
			// user size at 8 and pointer at 12; password size at 16 and pointer at 20. Each
			// PutString returns the end of its pointer field, which becomes the next size offset.
			// The version parameters hide the same-named fields, so those fields are not changed
			// here.
			byte[] buffer = new byte[24];
			try
			{
				Int32 offs = 0;
				offs = PutWORD(ref buffer, offs, (UInt16)ClientType);
				offs = PutWORD(ref buffer, offs, (UInt16)Version_Major);
				offs = PutWORD(ref buffer, offs, (UInt16)Version_Minor);
				offs = PutWORD(ref buffer, offs, (UInt16)Version_Build);

				offs = PutString(ref buffer, offs + 4, offs, User);
				offs = PutString(ref buffer, offs + 4, offs, Password);
				ServerRMI._Call("Authorize", ref buffer[0], buffer.Length);
			}
			catch (Exception e)
			{
				// COM interop turns an access-denied HRESULT into UnauthorizedAccessException.
				// That is the only failure reported as -2; every other exception gives -1.
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return 0;
		}
		//---------------------------------------------------------------------------------------------------
		// метод для перечисления устройств
		// 0 - ок
		// -1 - общая ошибка 
		// -2 - отказано в доступе
		public Int32 EnumDevices( ref string Devices )
		{
			// The call fills the 8-byte buffer with the reply's size at 0 and its address at 4.
			// The UTF-16 text is returned through Devices as decoded, including any trailing
			// terminator.
			byte[] buffer = new byte[8];
			try
			{
				ServerRMI._Call("EnumDevices", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении
								
				GetString(ref buffer, 4, 0, ref Devices);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return 0;
		}
		//---------------------------------------------------------------------------------------------------
		public List<ServerDevice> GetDeviceList()
		{
			// Shows a message box and returns null when access is denied, when the call fails for
			// any other reason, or when parsing fails. A reply with no device elements gives an
			// empty list.
			string enumdevices = "";
			List<ServerDevice> Devices = new List<ServerDevice>();
			int rc = EnumDevices(ref enumdevices);
			if (rc == -2)
			{
				MessageBox.Show("Доступ запрещен", "Получение списка устройств");
				return null;
			}
			if (rc != 0)
			{
				MessageBox.Show("Не предвиденная ошибка", "Получение списка устройств");
				return null;
			}

			XmlDocument devs = new XmlDocument();
			// With no resolver, the parser fetches no external DTDs or entities.
			devs.XmlResolver = null;
			try
			{
				// Drops the last character before parsing, because GetString keeps a size-counted
				// terminator as '\0', which the XML parser rejects. An empty reply makes
				// Remove(-1) throw, which lands in the catch below.
				enumdevices = enumdevices.Remove(enumdevices.Length - 1);

				devs.LoadXml(enumdevices);
				XmlElement xroot = devs.DocumentElement;
				XmlNodeList ds = xroot.GetElementsByTagName("device");

				for (int i = 0; i < ds.Count; i++)
				{
					ServerDevice d = new ServerDevice();
					// A plain parse is done first only to learn Type. A missing type or name
					// attribute, or a type that is not a number, throws here and fails the whole
					// list.
					d.FromXML(ds[i] as XmlElement);

					// Only types 2, 3 and 4 are kept, each re-parsed by its own class; type 4 is
					// re-parsed as a plain ServerDevice. Type 1 and unknown types are skipped
					// without a message.
					switch (d.Type)
					{
						case 2:
							ServerTCPDevice tDev = new ServerTCPDevice();
							tDev.FromXML(ds[i] as XmlElement);
							Devices.Add(tDev);
							break;
						case 3:
							ServerModemDevice mDev = new ServerModemDevice();
							mDev.FromXML(ds[i] as XmlElement);
							Devices.Add(mDev);
							break;
						case 4:
							ServerDevice uDev = new ServerDevice();
							uDev.FromXML(ds[i] as XmlElement);
							Devices.Add(uDev);
							break;
					}
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Ошибка интерпретации ответа", "Получение списка устройств");
				return null;
			}

			return Devices;
		}
		//---------------------------------------------------------------------------------------------------
		public class ServerDevice
		{
			/// <summary>
			/// Type codes run 1 to 4 as TextType lists them. The constructor leaves 0, which
			/// displays as the default text.
			/// </summary>
			public int Type { get; set; }
			public string Name { get; set; }
			public string TextType
			{
				get
				{
					switch(Type)
					{
					case 1: return "RS232";
					case 2: return "TCP";
					case 3: return "Modem";
					case 4: return "USB";
					default: return "не известно";
					}
				}
			}
			public string State { get; set; }
			/// <summary>
			/// Starts empty and is set only when the XML has a newname element. State, by contrast,
			/// stays null when there is no state element.
			/// </summary>
			public string NewName = "";

			public ServerDevice()
			{
				Type = 0;
				Name = "";
			}

			/// <summary>
			/// The type and name attributes are required: if either is absent, or type is not a
			/// number, this method throws. The optional state and newname elements are searched
			/// among all descendants and the first match wins. Errors while reading them are
			/// ignored, and the method returns true.
			/// </summary>
			public virtual bool FromXML( XmlElement root )
			{
				Type = Int32.Parse(root.Attributes["type"].Value);
				Name = root.Attributes["name"].Value;

				try
				{
					if (root.GetElementsByTagName("state").Count > 0)
						State = root.GetElementsByTagName("state")[0].InnerText;

					if (root.GetElementsByTagName("newname").Count > 0)
						NewName = root.GetElementsByTagName("newname")[0].InnerText;
						
				}
				catch (Exception e)
				{
				}

				return true;
			}

			/// <summary>
			/// Writes only the type and name attributes with an empty body. The values are inserted
			/// into the markup as they stand.
			/// </summary>
			public virtual string ToXMLString()
			{
				string str;
				str = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";
				str += "</device>";

				return str;
			}
		}

		//---------------------------------------------------------------------------------------------------
		public class ServerTCPDevice : ServerDevice
		{
			/// <summary>
			/// TCP port from the port element. It is 0 when the element is absent or its text is
			/// not a number.
			/// </summary>
			public Int32 Port;

			public ServerTCPDevice()
				: base()
			{
				// Sets its own type code 2, the case GetDeviceList routes to this class.
				Type = 2;
				Port = 0;
			}

			/// <summary>
			/// Port is parsed before state and newname, so a port that is not a number throws
			/// first. Both other fields then keep their earlier values, and the catch resets Port
			/// to 0.
			/// </summary>
			public override bool FromXML( XmlElement root )
			{
				Type = Int32.Parse(root.Attributes["type"].Value);
				Name = root.Attributes["name"].Value;
				
				try
				{
					if (root.GetElementsByTagName("port").Count > 0)
						Port = Int32.Parse(root.GetElementsByTagName("port")[0].InnerText);
					else
						Port = 0;

					if (root.GetElementsByTagName("state").Count > 0)
						State = root.GetElementsByTagName("state")[0].InnerText;

					if (root.GetElementsByTagName("newname").Count > 0)
						NewName = root.GetElementsByTagName("newname")[0].InnerText;
					
				}
				catch (Exception e)
				{
					Port = 0;
				}

				return true;
			}

			/// <summary>
			/// Adds a port child to the base layout. Example: type 2, name "A" and port 5000 give a
			/// device element with type="2" name="A" enclosing the line
			/// &lt;port&gt;5000&lt;/port&gt;.
			/// </summary>
			public override string ToXMLString()
			{
				string str;
				str = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";
				str += "\t<port>" + Port + "</port>\n";
				str += "</device>";

				return str;
			}

		}
		//---------------------------------------------------------------------------------------------------
		public class ServerModemDevice : ServerDevice
		{
			/// <summary>
			/// Init strings in element order. FromXML clears the list before refilling it, so
			/// parsing twice does not duplicate entries.
			/// </summary>
			public List<string> Inits = new List<string>();
			public string Port;
			public Int32 Speed;
			public Int32 DataBits;
			public Int32 StopBits;
			public Int32 Parity;

			public ServerModemDevice()
				:base()
			{
				// Defaults for a fresh object. They survive in every field that a failed FromXML
				// did not reach.
				Type = 3;
				Port = "COM1";
				Speed = 9600;
				DataBits = 8;
				StopBits = 0;
				Parity = 2;
			}

			public override bool FromXML( XmlElement root )
			{
				Type = Int32.Parse(root.Attributes["type"].Value);
				Name = root.Attributes["name"].Value;
				
				try
				{
					if (root.GetElementsByTagName("state").Count > 0)
						State = root.GetElementsByTagName("state")[0].InnerText;

					// Port, speed, databits, stopbits and parity are required, in this order. A
					// missing element makes the [0] lookup return null, and reading InnerText then
					// throws. Every later field, the init list and newname keep their previous
					// values, and FromXML still returns true.
					Port = root.GetElementsByTagName("port")[0].InnerText;
					Speed = Int32.Parse(root.GetElementsByTagName("speed")[0].InnerText);
					DataBits = Int32.Parse(root.GetElementsByTagName("databits")[0].InnerText);
					StopBits = Int32.Parse(root.GetElementsByTagName("stopbits")[0].InnerText);
					Parity = Int32.Parse(root.GetElementsByTagName("parity")[0].InnerText);

					XmlNodeList inits = root.GetElementsByTagName("init");
					Inits.Clear();
					for (int i = 0; i < inits.Count; i++)
					{
						Inits.Add(inits[i].InnerText);
					}

					if (root.GetElementsByTagName("newname").Count > 0)
						NewName = root.GetElementsByTagName("newname")[0].InnerText;
					
				}
				catch (Exception e)
				{
				}

				return true;
			}

			public override string ToXMLString()
			{
				string str;
				str = "<device type=\"" + Type + "\" name=\"" + Name + "\">\n";

				str += "\t<port>" + Port + "</port>\n";
				str += "\t<speed>" + Speed + "</speed>\n";
				str += "\t<databits>" + DataBits + "</databits>\n";
				str += "\t<stopbits>" + StopBits + "</stopbits>\n";
				str += "\t<parity>" + Parity + "</parity>\n";

				for (int i = 0; i < Inits.Count; i++)
				{
					// The CDATA section lets an init string contain <, > or & without escaping.
					str += "\t<init><![CDATA[" + Inits[i] + "]]></init>\n";
				}

				str += "</device>";

				return str;
			}

		}
		//---------------------------------------------------------------------------------------------------
		public class ServerConnection
		{
			public int Id;
			/// <summary>
			/// Type code from the t attribute. GetConnectionsList keeps type 0 as this base class
			/// and routes 1, 2 and 3 to ServerDeviceConnection, ServerClientConnection and
			/// ServerPGConnection.
			/// </summary>
			public int Type { get; set; }
			public string Device { get; set; }
			public string Address { get; set; }
			public string Module { get; set; }
			public string Activity { get; set; }
			public string ActivityStage { get; set; }
			/// <summary>
			/// Seconds counted from 1970-01-01 UTC, as TextActivityStart converts them; the three
			/// other time fields use the same unit.
			/// </summary>
			public int ActivityStart { get; set; }
			public string TextActivityStart
			{
				get 
				{
					// Multiplies the seconds by 10^7 to get ticks and builds a date counted from 1
					// January of year 1. It then adds 1969 years and converts to local time.
					// Example: 3600 gives 0001-01-01 01:00, then 1970-01-01 01:00 UTC, shown as
					// 01:00:00 01/01/1970 on a UTC machine. The long literals make the product
					// 64-bit; a negative value throws from the DateTime constructor.
					var startdate = new DateTime(ActivityStart * 10000L * 1000L);
					startdate = startdate.AddYears(1969);
					startdate = TimeZoneInfo.ConvertTimeFromUtc(startdate, TimeZoneInfo.Local);
					StringBuilder dt = new StringBuilder();
					// Output format is hours:minutes:seconds day/month/year, with two-digit parts
					// and a four-digit year.
					dt.AppendFormat("{0:D2}:{1:D2}:{2:D2} {3:D2}/{4:D2}/{5:D4}",
						startdate.Hour, startdate.Minute, startdate.Second,
						startdate.Day, startdate.Month, startdate.Year);
					String ret = dt.ToString();
					return ret;
				}
			}
			public int CreateTime { get; set; }
			public string TextCreated
			{
				get
				{
					// Same conversion and format as TextActivityStart, applied to CreateTime.
					var startdate = new DateTime(CreateTime * 10000L * 1000L);
					startdate = startdate.AddYears(1969);
					startdate = TimeZoneInfo.ConvertTimeFromUtc(startdate, TimeZoneInfo.Local);
					StringBuilder dt = new StringBuilder();
					dt.AppendFormat("{0:D2}:{1:D2}:{2:D2} {3:D2}/{4:D2}/{5:D4}",
						startdate.Hour, startdate.Minute, startdate.Second,
						startdate.Day, startdate.Month, startdate.Year);
					String ret = dt.ToString();
					return ret;
				}
			}
			public int Sent { get; set; }
			public int SentTime { get; set; }
			public string TextSentTime
			{
				get
				{
					// Same conversion and format as TextActivityStart, applied to SentTime.
					var startdate = new DateTime(SentTime * 10000L * 1000L);
					startdate = startdate.AddYears(1969);
					startdate = TimeZoneInfo.ConvertTimeFromUtc(startdate, TimeZoneInfo.Local);
					StringBuilder dt = new StringBuilder();
					dt.AppendFormat("{0:D2}:{1:D2}:{2:D2} {3:D2}/{4:D2}/{5:D4}",
						startdate.Hour, startdate.Minute, startdate.Second,
						startdate.Day, startdate.Month, startdate.Year);
					String ret = dt.ToString();
					return ret;
				}
			}
			public int Received { get; set; }
			public int ReceivedTime { get; set; }
			public string TextReceivedTime
			{
				get
				{
					// Same conversion and format as TextActivityStart, applied to ReceivedTime.
					var startdate = new DateTime(ReceivedTime * 10000L * 1000L);
					startdate = startdate.AddYears(1969);
					startdate = TimeZoneInfo.ConvertTimeFromUtc(startdate, TimeZoneInfo.Local);
					StringBuilder dt = new StringBuilder();
					dt.AppendFormat("{0:D2}:{1:D2}:{2:D2} {3:D2}/{4:D2}/{5:D4}",
						startdate.Hour, startdate.Minute, startdate.Second,
						startdate.Day, startdate.Month, startdate.Year);
					String ret = dt.ToString();
					return ret;
				}
			}

			public ServerConnection()
			{
				Type = 0;
			}

			/// <summary>
			/// Every field is required. On the first missing tag (the [0] lookup yields null) or
			/// unreadable number, the method shows a message box and returns false. Fields parsed
			/// before the failure are already set, and later ones keep their prior values.
			/// </summary>
			public virtual bool FromXML( XmlElement root )
			{
				try
				{
					Id = Int32.Parse(root.Attributes["id"].Value);
					Type = Int32.Parse(root.Attributes["t"].Value);
					Device = root.GetElementsByTagName("d")[0].InnerText;
					Address = root.GetElementsByTagName("a")[0].InnerText;
					Module = root.GetElementsByTagName("m")[0].InnerText;
					Activity = root.GetElementsByTagName("aty")[0].InnerText;
					ActivityStage = root.GetElementsByTagName("as")[0].InnerText;
					ActivityStart = Int32.Parse(root.GetElementsByTagName("strt")[0].InnerText);
					CreateTime = Int32.Parse(root.GetElementsByTagName("crtt")[0].InnerText);
					Sent = Int32.Parse(root.GetElementsByTagName("snt")[0].InnerText);
					SentTime = Int32.Parse(root.GetElementsByTagName("sntt")[0].InnerText);
					Received = Int32.Parse(root.GetElementsByTagName("rcd")[0].InnerText);
					ReceivedTime = Int32.Parse(root.GetElementsByTagName("rcdt")[0].InnerText);
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, "ServerConnection.FromXML");
					return false;
				}

				return true;
			}

			public virtual string ToXMLString()
			{
				return "";
			}
		}
		//---------------------------------------------------------------------------------------------------
		public class ServerDeviceConnection : ServerConnection
		{
			public int ClientType;
			public int ChannelType;
			public int Serial { get; set; }
			public int DeviceType { get; set; }
				//0 - Unknown
				//1 - Мираж Т4
				//2 - Мираж C4
				//3 - Мираж M8
				//4 - GSM-S (ВЭРС24)
				//5 - GSM-T (ВЭРС1)
			public string TextDeviceType
			{
				get 
				{
					// Codes with no case, such as 0, 8, 52 and 54 to 100, fall through to the
					// default text.
					switch(DeviceType)
					{
						case 1: return "Мираж T4";
						case 2: return "Мираж С4";
						case 3: return "Мираж M8";
						case 4: return "Мираж GSM-S (ВЭРС24)";
						case 5: return "Мираж GSM-T (ВЭРС1)";
						case 6: return "6";
						case 7: return "Панель КП-08";
                        case 9: return "СТМ";
                        case 10: return "СМКУ";
                        case 11: return "Мираж УСПД";
                        case 12: return "ОТК";
                        case 13: return "DTMF Reciever";
                        case 14: return "Панель КП-08-1";
                        case 15: return "Панель КП-08-2";
                        case 16: return "Линейный концентратор";
                        case 17: return "Система \"Сибирь-100\"";
                        case 18: return "Сотовый терминал CDMA (Flying)";
                        case 19: return "Сотовый терминал GSM (TR800)";
						case 20: return "Сотовый терминал GSM (SIM300)";
						case 21: return "Радио-модуль";
						case 22: return "Конвертор протоколов \"Стрелец\"";
						case 23: return "Система телемеханики \"Водозабор\"";
						case 24: return "Мираж-CDMA-M8";
						case 25: return "Мираж-HDD";
						case 26: return "Сотовый терминал GSM (TM2)";
						case 27: return "АСКУЭ (GSM)";
						case 28: return "Отладочная плата ARM";
						case 29: return "СТМ (модуль ОЕМ)";
						case 30: return "Ethernet (модуль ОЕМ)";
						case 31: return "Сотовый терминал Sibir-CDMA (WM6615)";
						case 32: return "Мираж-GSM-A4";
						case 33: return "СМКУ-02 (Универсал)";
						case 34: return "Light Device";
						case 35: return "СМКУ-02 (Профессионал)";
						case 36: return "СТМ-02 (пультовая часть)";
						case 37: return "Мираж-GSM-M8-02";
						case 38: return "Мираж-GSM-M4-02";
						case 39: return "Мираж-KD-01";
						case 40: return "Мираж-CDMA-M8-02";
						case 41: return "Мираж-CDMA-M4-02";
						case 42: return "Сибирь \"Терминал GSM (Wismo218)\"";
						case 43: return "Мираж-GSM-T4-02";
						case 44: return "Мираж-CDMA-T4-02";
						case 45: return "Транскодер";
						case 46: return "Мираж-GSM-M4-03";
						case 47: return "Мираж-KTS-01";
						case 48: return "Мираж-GSM-A4-03";
						case 49: return "Мираж-КД-02";
						case 50: return "Мираж-SD-02";
						case 51: return "Мираж-GSM-M8-03";
						case 53: return "ККП-04";
						case 101: return "Мираж-GSM-L4";
						default: return "Не определенно";
					}
				}
			}
			public string TextClientType
			{
				get
				{
					// Codes 0 to 15. Codes 14 and 15 are the client types that _ConnectionLost
					// tests for.
					switch (ClientType)
					{
						case 0: return "Неизвестно";
						case 1: return "Модуль CDMA";
						case 2: return "Модуль GSM";
						case 3: return "ПЦН Мираж";
						case 4: return "ПЦН Сибирь";
						case 5: return "Конфигуратор Мираж";
						case 6: return "Конфигуратор Сибирь";
						case 7: return "Модуль Ethernet";
						case 8: return "Модуль STM";
						case 9: return "Модуль GSM1";
						case 10:return "Модуль GSM2";
						case 11:return "Модуль CDMA1";
						case 12:return "Модуль CDMA2";
						case 13:return "Модуль USB";
						case 14:return "Клиент RMI";
						case 15:return "Клиент PG";
						default: return "Не известно";
					}
				}
			}
			public int Network { get; set; }
			public string TextChannelType
			{
				get 
				{
					// Code 0 and any unlisted code give the same undetermined text.
					switch (ChannelType)
					{
						case 0: return "неопределен";
						case 1: return "SMS";
						case 2: return "DATA";
						case 3: return "MI (GPRS)";
						case 4: return "Ethernet";
						case 5: return "STM (ГТС)";
						case 6: return "VOICE";
						case 7: return "LCFG (локально)";
						default: return "неопределен";
					}
				}
			}
			public string Firmware { get; set; }

			public ServerDeviceConnection()
			{
				// Type 1 is the code that GetConnectionsList routes to this class.
				Type = 1;
			}
			/// <summary>
			/// Declared virtual rather than override, so it hides ServerConnection.FromXML. It runs
			/// only through a reference typed as ServerDeviceConnection, as in GetConnectionsList.
			/// It parses the base fields first and returns false if they fail. Serial, device type,
			/// network, channel and firmware are then all required.
			/// </summary>
			public virtual bool FromXML( XmlElement root )
			{
				if (!base.FromXML(root)) return false;
				try
				{
					Serial = Int32.Parse(root.GetElementsByTagName("srl")[0].InnerText);
					DeviceType = Int32.Parse(root.GetElementsByTagName("dt")[0].InnerText);
					Network = Int32.Parse(root.GetElementsByTagName("ntk")[0].InnerText);
					ChannelType = Int32.Parse(root.GetElementsByTagName("ch")[0].InnerText);
					Firmware = root.GetElementsByTagName("fw")[0].InnerText;
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, "ServerDeviceConnection.FromXML");
					return false;
				}

				return true;
			}
		}

		//---------------------------------------------------------------------------------------------------
		public class ServerClientConnection : ServerConnection
		{
			public int ClientType { get; set; }
			public string TextClientType
			{
				get 
				{
					switch(ClientType)
					{
						case 0: return "Пробный сервисный модуль";
						case 1: return "Монитор";
						case 2: return "Администратор";
						case 3: return "Клиент";
						default: return "не известный клиент";
					}
				}
			}
			public string Version { get; set; }
			public string User { get; set; }

			public ServerClientConnection()
			{
				// Type 2 is the code that GetConnectionsList routes to this class.
				Type = 2;
			}
			/// <summary>
			/// A true override, so it also runs through a ServerConnection reference. The base
			/// fields are parsed first, then version, client type and user, each of which is
			/// required.
			/// </summary>
			public override bool FromXML( XmlElement root )
			{
				if (!base.FromXML(root)) return false;
				try
				{
					Version = root.GetElementsByTagName("sft")[0].InnerText;
					ClientType = Int32.Parse(root.GetElementsByTagName("clnt")[0].InnerText);
					User = root.GetElementsByTagName("u")[0].InnerText;
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, "ServerClientConnection.FromXML");
					return false;
				}

				return true;
			}

		}
		//---------------------------------------------------------------------------------------------------
		public class ServerPGConnection : ServerConnection
		{
			/// <summary>
			/// Adds nothing to the base. Type comes from the t attribute once FromXML runs, since
			/// this constructor leaves the base's 0.
			/// </summary>
			public ServerPGConnection()
			{
			}
		}
		//---------------------------------------------------------------------------------------------------
		public Object PGClientLocker = new Object();
		//---------------------------------------------------------------------------------------------------
		public int EnumConnections( ref string Connections )
		{
			// Same buffer layout as EnumDevices, but the reply is decoded from code page 1251
			// bytes rather than UTF-16.
			byte[] buffer = new byte[8];
			try
			{
				ServerRMI._Call("EnumConnections", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				GetAString(ref buffer, 4, 0, ref Connections);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return 0;
		}
		//---------------------------------------------------------------------------------------------------
		public List<ServerConnection> GetConnectionsList()
		{
			// Parses c elements into connection objects. Like GetDeviceList, it shows a message
			// box and returns null on any call or parse failure.
			string enumconnections = "";
			List<ServerConnection> Connections = new List<ServerConnection>();
			int rc = EnumConnections(ref enumconnections);
			if (rc == -2)
			{
				MessageBox.Show("Доступ запрещен", "Получение списка соединений");
				return null;
			}
			if (rc != 0)
			{
				MessageBox.Show("Не предвиденная ошибка", "Получение списка соединений");
				return null;
			}

			XmlDocument connects = new XmlDocument();
			connects.XmlResolver = null;
			try
			{
				// Trims the last character for the same reason as GetDeviceList. An empty reply
				// throws here and ends in the catch.
				enumconnections = enumconnections.Remove(enumconnections.Length - 1);

				connects.LoadXml(enumconnections);
				XmlElement xroot = connects.DocumentElement;
				XmlNodeList cs = xroot.GetElementsByTagName("c");

				for (int i = 0; i < cs.Count; i++)
				{
					// The base parse picks the subclass from whatever Type it read, regardless of
					// what FromXML returned. An element with a bad field can therefore show its
					// message box twice, once for each parse.
					ServerConnection c = new ServerConnection();
					c.FromXML(cs[i] as XmlElement);

					switch (c.Type)
					{
                        // Type 0 keeps the base object itself. Types outside 0 to 3 are skipped.
                        case 0: Connections.Add(c); // неопределившийся тип соединения
                            break;
						case 1:
							ServerDeviceConnection dConn = new ServerDeviceConnection();
							dConn.FromXML(cs[i] as XmlElement);
							Connections.Add(dConn);
							break;
						case 2:
							ServerClientConnection cConn = new ServerClientConnection();
							cConn.FromXML(cs[i] as XmlElement);
							Connections.Add(cConn);
							break;
						case 3:
							ServerPGConnection pConn = new ServerPGConnection();
							pConn.FromXML(cs[i] as XmlElement);
							Connections.Add(pConn);
							break;

					}
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Ошибка интерпретации ответа", "Получение списка устройств");
				return null;
			}

			return Connections;
		}
		//---------------------------------------------------------------------------------------------------
		public int GetConnectionStats( UInt32 ConnectionId, 
			ref UInt32 Sent, ref UInt64 SentTime, ref UInt32 Received, ref UInt64 ReceivedTime)
		{
			// 28-byte layout: ConnectionId at 0, sent count at 4, sent time at 8 (8 bytes),
			// received count at 16 and received time at 20. The output slots are zeroed before the
			// call and read back from offset 4 after it.
			byte[] buffer = new byte[28];
			Int32 offs;
			try
			{
				offs = 0;
				offs = PutDWORD(ref buffer, offs, ConnectionId);
				offs = PutDWORD(ref buffer, offs, 0);
				offs = PutLONGLONG(ref buffer, offs, 0);
				offs = PutDWORD(ref buffer, offs, 0);
				offs = PutLONGLONG(ref buffer, offs, 0);

				ServerRMI._Call("GetConnectionStats", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				offs = 4;
				offs = GetDWORD(ref buffer, offs, ref Sent);
				offs = GetLONGLONG(ref buffer, offs, ref SentTime);
				offs = GetDWORD(ref buffer, offs, ref Received);
				offs = GetLONGLONG(ref buffer, offs, ref ReceivedTime);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return 0;
		}
		//---------------------------------------------------------------------------------------------------
		public int CreateDevice( string Params )
		{
			// Params goes in as size at 0 and pointer at 4, and the server's result DWORD is read
			// from offset 8. Only the first 12 of the 24 bytes are used. Returns the server's
			// code, or -1 or -2 if the call itself failed.
			byte[] buffer = new byte[24];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutString(ref buffer, offs + 4, offs, Params); // параметры конфигурации devices.xml

				ServerRMI._Call("CreateDevice", ref buffer[0], buffer.Length);

				offs = 8	;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int StartDevice( string Name )
		{
			// Same layout as CreateDevice in a 12-byte buffer: name size at 0, pointer at 4,
			// result at 8.
			byte[] buffer = new byte[12];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutString(ref buffer, offs + 4, offs, Name);

				ServerRMI._Call("StartDevice", ref buffer[0], buffer.Length);

				offs = 8;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int StopDevice( string Name )
		{
			// Same 12-byte layout as StartDevice.
			byte[] buffer = new byte[12];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutString(ref buffer, offs + 4, offs, Name);

				ServerRMI._Call("StopDevice", ref buffer[0], buffer.Length);

				offs = 8;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int DeleteDevice( string Name )
		{
			// Same 12-byte layout as StartDevice.
			byte[] buffer = new byte[12];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutString(ref buffer, offs + 4, offs, Name);

				ServerRMI._Call("DeleteDevice", ref buffer[0], buffer.Length);

				offs = 8;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int ConfigDevice( string Params )
		{
			// Same 12-byte layout as StartDevice, carrying the configuration text.
			byte[] buffer = new byte[12];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutString(ref buffer, offs+4, offs, Params);
				ServerRMI._Call("ConfigDevice", ref buffer[0], buffer.Length);

				offs = 8;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int ConnectModule( string ModuleName, ref UInt32 ModuleCookie )
		{
			// 16 bytes: name size at 0 and pointer at 4, then the cookie at 8 and the result at
			// 12. Both are zeroed before the call and filled by the server. Local failures return
			// 1 or 2 rather than -1 or -2.
			byte[] buffer = new byte[16];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutString(ref buffer, offs + 4, offs, ModuleName);
				offs = PutDWORD(ref buffer, offs, 0);
				offs = PutDWORD(ref buffer, offs, 0);
				ServerRMI._Call("ConnectModule", ref buffer[0], buffer.Length);

				offs = 8;
				offs = GetDWORD(ref buffer, offs, ref ModuleCookie);
				
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int DisconnectModule( UInt32 ModuleCookie )
		{
			// Cookie at 0 and result at 4. The result is zeroed before the call and read back
			// afterwards.
			byte[] buffer = new byte[8];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutDWORD(ref buffer, offs, ModuleCookie);
                offs = PutDWORD(ref buffer, offs, 0); 
				ServerRMI._Call("DisconnectModule", ref buffer[0], buffer.Length);

				offs = 4;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		// ModuleCookie Строка идентификации модуля
		// ConnectionId Идентификатор соединения, которым модуль пользуется
		// Res Результат на возвращение соединения 0 - установлено соединение, 1-соединение закрыто
		public int UsedConnectionSend( UInt32 ModuleCookie, UInt32 ConnectionId, byte RequestType, 
			byte SubPacket, byte[] Data)
		{
			// 22-byte layout: cookie 0, connection 4, request type 8, subpacket 9, data size 10,
			// data pointer 14, result 18. After the two single bytes offs is 10, so PutVector
			// writes the size there and the pointer at 14, then returns 18 for the result field.
			byte[] buffer = new byte[22];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutDWORD(ref buffer, offs, ModuleCookie);
				offs = PutDWORD(ref buffer, offs, ConnectionId);
				offs = PutByte(ref buffer, offs, RequestType);
				offs = PutByte(ref buffer, offs, SubPacket);
				offs = PutVector(ref buffer, offs+4, offs, Data);
				offs = PutDWORD(ref buffer, offs, 0); // результат

				ServerRMI._Call("UsedConnectionSend", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				offs = 18;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int UsedConnectionCmd( UInt32 ModuleCookie, UInt32 ConnectionId, byte RequestType, 
			byte Address, byte Command, byte[] Data)
		{
			// Like UsedConnectionSend with one more byte. Request type is at 8, address 9, command
			// 10, data size 11, pointer 15 and result 19, for 23 bytes in all.
			byte[] buffer = new byte[23];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutDWORD(ref buffer, offs, ModuleCookie);
				offs = PutDWORD(ref buffer, offs, ConnectionId);
				offs = PutByte(ref buffer, offs, RequestType);
				offs = PutByte(ref buffer, offs, Address);
				offs = PutByte(ref buffer, offs, Command);
				offs = PutVector(ref buffer, offs+4, offs, Data);
				offs = PutDWORD(ref buffer, offs, 0); // результат

				ServerRMI._Call("UsedConnectionCmd", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				offs = 19;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int UsedConnectionRead( UInt32 ModuleCookie, UInt32 ConnectionId, 
			ref byte RequestType, ref byte SubPacket, ref byte[] Data)
		{
			// 26 bytes: cookie 0, connection 4, request type 8, subpacket 9, data size 10 and
			// pointer 14, the value 3000 at 18, and the result at 22. On read-back GetVector
			// returns 18, and offs + 4 skips the 3000 field to reach the result.
			byte[] buffer = new byte[26];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutDWORD(ref buffer, offs, ModuleCookie);
				offs = PutDWORD(ref buffer, offs, ConnectionId);
				offs = PutByte(ref buffer, offs, 0); // out
				offs = PutByte(ref buffer, offs, 0); // out
				offs = PutDWORD(ref buffer, offs, 0); // out
				offs = PutDWORD(ref buffer, offs, 0); // out
				offs = PutDWORD(ref buffer, offs, 3000);
				offs = PutDWORD(ref buffer, offs, 0); // результат

				ServerRMI._Call("UsedConnectionRead", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				offs = 8;
				offs = GetByte(ref buffer, offs, ref RequestType);
				offs = GetByte(ref buffer, offs, ref SubPacket);
				offs = GetVector(ref buffer, offs + 4, offs, ref Data);
				offs = GetDWORD(ref buffer, offs + 4, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int UsedConnectionRelease( UInt32 ModuleCookie, UInt32 ConnectionId, UInt32 Close )
		{
			// Cookie at 0, connection at 4, Close flag at 8, result at 12.
			byte[] buffer = new byte[16];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutDWORD(ref buffer, offs, ModuleCookie);
				offs = PutDWORD(ref buffer, offs, ConnectionId);
				offs = PutDWORD(ref buffer, offs, Close);
				offs = PutDWORD(ref buffer, offs, 0); // результат

				ServerRMI._Call("UsedConnectionRelease", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				offs = 12;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int UsedConnectionSetActivity( UInt32 ModuleCookie, UInt32 ConnectionId, string Activity, string Stage)
		{
			// 28 bytes: cookie 0, connection 4, activity size 8 and pointer 12, stage size 16 and
			// pointer 20, result 24.
			byte[] buffer = new byte[28];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutDWORD(ref buffer, offs, ModuleCookie);
				offs = PutDWORD(ref buffer, offs, ConnectionId);
				offs = PutString(ref buffer, offs + 4, offs, Activity);
				offs = PutString(ref buffer, offs + 4, offs, Stage);

				offs = PutDWORD(ref buffer, offs, 0); // результат

				ServerRMI._Call("UsedConnectionSetActivity", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				offs = 24;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int UsedConnectionSetActivityStage( UInt32 ModuleCookie, UInt32 ConnectionId, string Stage)
		{
			// 20 bytes: cookie 0, connection 4, stage size 8 and pointer 12, result 16.
			byte[] buffer = new byte[20];
			UInt32 res = 0;
			try
			{
				Int32 offs = 0;
				offs = PutDWORD(ref buffer, offs, ModuleCookie);
				offs = PutDWORD(ref buffer, offs, ConnectionId);
				offs = PutString(ref buffer, offs + 4, offs, Stage);
				offs = PutDWORD(ref buffer, offs, 0); // результат

				ServerRMI._Call("UsedConnectionSetActivityStage", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				offs = 16;
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}
		//---------------------------------------------------------------------------------------------------
		public int ConnectToDevice( UInt32 ModuleCookie, string DeviceName, string Address, UInt32 Serial, 
			string Password, string Tasks, UInt32 CloseWhenFinish, ref UInt32 ConnectionId)
		{
			// 52 bytes: cookie at 0; device name size at 4 and pointer at 8; address at 12 and 16;
			// serial at 20; password at 24 and 28; tasks at 32 and 36; CloseWhenFinish at 40. The
			// server fills the connection id at 44 and the result at 48. ConnectionId changes only
			// when the call does not throw.
			byte[] buffer = new byte[52];
			UInt32 res = 0;
			try
			{
				int offs = 0;
				offs = PutDWORD(ref buffer, offs, ModuleCookie);
				offs = PutString(ref buffer, offs + 4, offs, DeviceName);
				offs = PutString(ref buffer, offs + 4, offs, Address);
				offs = PutDWORD(ref buffer, offs, Serial);
				offs = PutString(ref buffer, offs + 4, offs, Password);
				offs = PutString(ref buffer, offs + 4, offs, Tasks);
				offs = PutDWORD(ref buffer, offs, CloseWhenFinish);
				offs = PutDWORD(ref buffer, offs, 0);
				offs = PutDWORD(ref buffer, offs, 0);

				ServerRMI._Call("ConnectToDevice", ref buffer[0], buffer.Length);

				offs = 44;
				offs = GetDWORD(ref buffer, offs, ref ConnectionId);
				offs = GetDWORD(ref buffer, offs, ref res);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return 2; // отменено в доступе
				return 1;
			}

			return (Int32)res;
		}

		//---------------------------------------------------------------------------------------------------
		public int GetPostgre( ref string Source, ref string User, ref string Password )
		{
			// Reads three strings in this order: User (size 0, pointer 4), Password (8 and 12),
			// then Source (16 and 20). The DWORD at 24 is not read. Nothing here trims a
			// size-counted terminator, so each string keeps it.
			byte[] buffer = new byte[28];
			try
			{
				ServerRMI._Call("GetPostgre", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении

				Int32 offs = GetString(ref buffer, 4, 0, ref User);
				offs = GetString(ref buffer, offs + 4, offs, ref Password);
				offs = GetString(ref buffer, offs + 4, offs, ref Source);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return 0;
		}

		//---------------------------------------------------------------------------------------------------
		private void GetLogString( byte[] In, Int32 Offs, ref string Out)
		{
			// Turns six flag bytes into the letters n, e, w, s, i and c, in that order. Only a
			// byte equal to 1 counts. Example: 1,0,1,0,0,1 gives "nwc", and all zeros give an
			// empty string.
			Out = "";
			if (In[Offs] == 1) Out += "n";
			if (In[Offs + 1] == 1) Out += "e";
			if (In[Offs + 2] == 1) Out += "w";
			if (In[Offs + 3] == 1) Out += "s";
			if (In[Offs + 4] == 1) Out += "i";
			if (In[Offs + 5] == 1) Out += "c";
		}
		//---------------------------------------------------------------------------------------------------
		public int GetSysLog(
			ref string slib, ref string device, ref string stream, 
			ref string msrv, ref string rmi, ref string pgmsrv,	
			ref string msrvpg)
		{
			// The reply is a byte vector (size at 0, pointer at 4) holding seven 6-byte groups, 42
			// bytes in all, decoded in parameter order. A shorter vector makes GetLogString index
			// past its end, and the method returns -1.
			byte[] buffer = new byte[60];
			try
			{
				ServerRMI._Call("GetSysLog", ref buffer[0], buffer.Length); // получаем от сервера данные о подключении
				byte[] data = new byte[0];
				GetVector(ref buffer, 4, 0, ref data);

				Int32 offs = 0;

				GetLogString(data, offs, ref slib); offs += 6;
				GetLogString(data, offs, ref device); offs += 6;
				GetLogString(data, offs, ref stream); offs += 6;
				GetLogString(data, offs, ref msrv); offs += 6;
				GetLogString(data, offs, ref rmi); offs += 6;
				GetLogString(data, offs, ref pgmsrv); offs += 6;
				GetLogString(data, offs, ref msrvpg); offs += 6;

			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}

			return 0;
		}

		//---------------------------------------------------------------------------------------------------
		private void PutLogString( string In, ref byte[] Out, Int32 Offs)
		{
			// Clears the six bytes, then sets the flag for each letter found anywhere in In.
			// Letter order, repeats and other characters don't matter. Example: "cn" gives
			// 1,0,0,0,0,1. A null string throws, and the calling method returns -1.
			for (int i = 0; i < 6; i++) Out[Offs + i] = 0;

			if (In.IndexOf('n') != -1) Out[Offs] = 1;
			if (In.IndexOf('e') != -1) Out[Offs + 1] = 1;
			if (In.IndexOf('w') != -1) Out[Offs + 2] = 1;
			if (In.IndexOf('s') != -1) Out[Offs + 3] = 1;
			if (In.IndexOf('i') != -1) Out[Offs + 4] = 1;
			if (In.IndexOf('c') != -1) Out[Offs + 5] = 1;
			
		}

		//---------------------------------------------------------------------------------------------------
		public int SetSysLog(
			string slib, string device, string stream, 
			string msrv, string rmi, string pgmsrv,	
			string msrvpg)
		{
			// The 42-byte flag block goes in as a vector: size at 0 and pointer at 4 of a 12-byte
			// buffer. The result slot at 8 is not read, so a return of 0 means only that the call
			// did not throw.
			byte[] tempbuf = new byte[12];
			try
			{
				byte[] data = new byte[42];
				Int32 offs = 0;
				PutLogString(slib, ref data, offs); offs += 6;
				PutLogString(device, ref data, offs); offs += 6;
				PutLogString(stream, ref data, offs); offs += 6;
				PutLogString(msrv, ref data, offs); offs += 6;
				PutLogString(rmi, ref data, offs); offs += 6;
				PutLogString(pgmsrv, ref data, offs); offs += 6;
				PutLogString(msrvpg, ref data, offs); offs += 6;

				PutVector(ref tempbuf, 4, 0, data);

				ServerRMI._Call("SetSysLog", ref tempbuf[0], tempbuf.Length); 
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}
			return 0;
		}

		//---------------------------------------------------------------------------------------------------
		public int GetSysLogStats( ref string Date, ref uint Size )
		{
			// Date comes as size at 0 and pointer at 4, decoded as UTF-16 with any terminator
			// kept. Size is the DWORD at 8.
			byte[] buffer = new byte[16];
			try
			{
				ServerRMI._Call("GetSysLogStats", ref buffer[0], buffer.Length);
				Int32 offs = 0;
				offs = GetString(ref buffer, offs + 4, offs, ref Date);
				offs = GetDWORD(ref buffer, offs, ref Size);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}
			return 0;
		}
		//---------------------------------------------------------------------------------------------------
		public int CleanLog()
		{
			// Nothing is packed and nothing is read back; the outcome depends only on whether
			// _Call throws.
			byte[] buffer = new byte[16];
			try
			{
				ServerRMI._Call("CleanLog", ref buffer[0], buffer.Length); 
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}
			return 0;
		}

		//---------------------------------------------------------------------------------------------------
		public int SetMonitorLog(
			string slib, string device, string stream,
			string msrv, string rmi, string pgmsrv,
			string msrvpg)
		{
			// Same packing and layout as SetSysLog, sent under the SetMonitorLog method name.
			byte[] tempbuf = new byte[12];
			try
			{
				byte[] data = new byte[42];
				Int32 offs = 0;
				PutLogString(slib, ref data, offs); offs += 6;
				PutLogString(device, ref data, offs); offs += 6;
				PutLogString(stream, ref data, offs); offs += 6;
				PutLogString(msrv, ref data, offs); offs += 6;
				PutLogString(rmi, ref data, offs); offs += 6;
				PutLogString(pgmsrv, ref data, offs); offs += 6;
				PutLogString(msrvpg, ref data, offs); offs += 6;

				PutVector(ref tempbuf, 4, 0, data);

				ServerRMI._Call("SetMonitorLog", ref tempbuf[0], tempbuf.Length);
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}
			return 0;
		}

		//---------------------------------------------------------------------------------------------------
		public int SetNotifications( bool On )
		{
			// Flag at 0 (1 for on, 0 for off) and the server's result at 4, returned as is. -1 and
			// -2 appear only for local failures. The server-side flag is separate from
			// AcceptNotification, which only filters inside _Invoke.
			byte[] tempbuf = new byte[8];
			try
			{
				int offs = 0;
				offs = PutDWORD(ref tempbuf, offs, On ? (UInt32)1 : (UInt32)0);
				ServerRMI._Call("SetNotifications", ref tempbuf[0], tempbuf.Length);
				UInt32 res = 0;
				GetDWORD(ref tempbuf, 4, ref res);
				return (int)res;
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
			}
		}
		//---------------------------------------------------------------------------------------------------
		public int SetEventNotifications( bool On )
		{
			// Same 8-byte layout as SetNotifications, but it sets the server-side flag for event
			// notifications.
			byte[] tempbuf = new byte[8];
			try
			{
				int offs = 0;
				offs = PutDWORD(ref tempbuf, offs, On ? (UInt32)1 : (UInt32)0);
				ServerRMI._Call("SetEventNotifications", ref tempbuf[0], tempbuf.Length);
				UInt32 res = 0;
				GetDWORD(ref tempbuf, 4, ref res);
				return (int)res;
			}
			catch (Exception e)
			{
				if (e is UnauthorizedAccessException) return -2; // отменено в доступе
				return -1;
		}
		}
		public Object Invokation = new Object();

	};
}
