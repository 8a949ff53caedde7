// Заменитель нативной клиентской библиотеки cslib и сервера мониторинга (stubs/SLib):
// класс CSLIB01 (то, что создает new CSLIB01()) и выдаваемые им устройства, потоки, протоколы MSRV и RMI,
// интерфейсы RMI и маршрутизаторы PG. Сервер, к которому они подключаются, работает в том же процессе
// (StandInServer.cs); маршрутизатор PG передает локальный порт в PostgreSQL из настроек заменителя.

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

namespace SLibDLLLib
{
    // объект библиотеки с дескриптором
    internal class SlibObject
    {
        internal const int E_FAIL = unchecked((int)0x80004005);
        static uint NextHandle = 0x100;
        static readonly Dictionary<uint, SlibObject> All = new Dictionary<uint, SlibObject>();

        public uint Handle;

        public SlibObject()
        {
            lock (All)
            {
                Handle = ++NextHandle;
                All[Handle] = this;
            }
        }

        public static T Find<T>(uint Handle) where T : SlibObject
        {
            lock (All)
                return All.TryGetValue(Handle, out SlibObject o) ? o as T : null;
        }

        public static T Get<T>(uint Handle) where T : SlibObject
        {
            return Find<T>(Handle) ?? throw new COMException("Неверный дескриптор " + Handle, E_FAIL);
        }

        protected void Forget()
        {
            lock (All)
                All.Remove(Handle);
        }

        public void _GetHandle(out uint Handle)
        {
            Handle = this.Handle;
        }
    }

    internal class TCPDevice : SlibObject, ITCPDevice, IMediaDevice
    {
        public CSLIB01 Lib;
        public string Name = "";
        public ITCPDeviceListener Listener;
        TcpListener Accepting;
        public readonly List<TCPStream> Streams = new List<TCPStream>();

        // устройство с портом принимает локальные подключения (PGClients)
        public void Listen(int Port)
        {
            Accepting = new TcpListener(IPAddress.Loopback, Port);
            Accepting.Start();
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        Socket sock = Accepting.AcceptSocket();
                        TCPStream s = new TCPStream { Device = this, Socket = sock, Address = ((IPEndPoint)sock.RemoteEndPoint).Address.ToString() };
                        lock (Streams) Streams.Add(s);
                        Lib.Log(2, Name, "Входящее подключение " + sock.RemoteEndPoint, false);
                        try { Listener._IncomingConnection(this, s); }
                        catch (Exception e) { Lib.Log(2, Name, e.Message, true); }
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true, Name = "SLIB " + Name }.Start();
        }

        public void _Connect(uint ConnectionHandle)
        {
            TCPStream s = Get<TCPStream>(ConnectionHandle);
            StandInServer.Instance.CheckEndpoint(s.Address, s.Port);
            s.Connected = true;
            Lib.Log(2, Name, "Подключение к серверу " + s.Address + ":" + s.Port, false);
        }

        public void Close()
        {
            Accepting?.Stop();
            List<TCPStream> l;
            lock (Streams) l = new List<TCPStream>(Streams);
            foreach (TCPStream s in l) s.Close();
            Forget();
        }
    }

    internal class TCPStream : SlibObject, ITCPStream
    {
        public TCPDevice Device;
        public string Address = "";
        public int Port;
        public Socket Socket;
        public bool Connected;
        public MSRVProto MSRV;
        public RMIProto RMI;
        public PGRouter Router;

        // потеря соединения сообщается слушателю устройства (в отдельном потоке, как из сети)
        public void Lost()
        {
            new Thread(() =>
            {
                try { Device.Listener._ConnectionLost(Device, this); }
                catch (Exception e) { Device.Lib.Log(2, Device.Name, e.Message, true); }
            }) { IsBackground = true }.Start();
        }

        public void Close()
        {
            Router?.Close(false);
            RMI?.Close();
            Socket?.Close();
            lock (Device.Streams) Device.Streams.Remove(this);
            Forget();
        }
    }

    internal class MSRVProto : SlibObject, IMSRVProto
    {
        public TCPStream Stream;
        public int ClientType;
        bool Connected;

        public void _ConnectDevice(uint DeviceSerial, string Password, int Timeout)
        {
            if (!Stream.Connected) throw new COMException("Нет соединения с сервером", E_FAIL);
            Connected = true;
        }

        public void _SendClientType(out int Result, int ClientType, int Timeout)
        {
            if (!Connected) throw new COMException("Протокол MSRV не подключен", E_FAIL);
            this.ClientType = ClientType;
            Result = 0;
        }

        public void _getClientType(out int ClientType)
        {
            ClientType = this.ClientType;
        }

        public void Close()
        {
            if (Stream.MSRV == this) Stream.MSRV = null;
            Forget();
        }
    }

    internal class RMIInterface : SlibObject, IRMIInterface
    {
        public readonly List<RMIMethod> Methods = new List<RMIMethod>();

        public void _CreateMethod(string Name, out IRMIMethod Method)
        {
            RMIMethod m = new RMIMethod(Name, Methods.Count);
            Methods.Add(m);
            Method = m;
        }

        public RMIMethod Method(string Name)
        {
            return Methods.Find(m => m.Name == Name);
        }
    }

    internal class RMIProto : SlibObject, IRMIProto
    {
        public MSRVProto MSRV;
        public RMIInterface Interface;
        public IRMIReceiver Receiver;
        public Session Session;

        // векторы ответа живут до следующего вызова в том же потоке
        [ThreadStatic] static List<uint> LastOut;

        public void _Call(string Name, ref byte Data, int Size)
        {
            if (LastOut != null) foreach (uint c in LastOut) SlibMemory.Free(c);
            LastOut = null;

            RMIMethod m = Interface.Method(Name) ?? throw new COMException("Метод " + Name + " не зарегистрирован", E_FAIL);
            Span<byte> data = MemoryMarshal.CreateSpan(ref Data, Size);
            RMIRecord r = new RMIRecord(m, data.ToArray());
            List<uint> inv = r.InVectors();
            try
            {
                StandInServer.Instance.Call(Session, r);
                r.Data.CopyTo(data);
            }
            finally
            {
                // входные векторы клиента больше не нужны
                foreach (uint c in inv) SlibMemory.Free(c);
                LastOut = r.Allocated;
            }
        }

        public void _getProto(out IMSRVProto Proto)
        {
            Proto = MSRV;
        }

        // вызов метода клиента (IRMIReceiver._Invoke) по записи его описания; null - метод не зарегистрирован
        public RMIRecord Invoke(string Name, Action<RMIRecord> Fill)
        {
            RMIMethod m = Interface.Method(Name);
            if (m == null || Receiver == null) return null;
            RMIRecord r = new RMIRecord(m, new byte[Math.Max(m.Size, 1)]);
            try
            {
                Fill(r);
                IPAddress a;
                uint addr = IPAddress.TryParse(MSRV.Stream.Address, out a) && a.AddressFamily == AddressFamily.InterNetwork ? BitConverter.ToUInt32(a.GetAddressBytes(), 0) : 0;
                Receiver._Invoke(addr, (ushort)MSRV.Stream.Port, m.Index, ref r.Data[0], r.Data.Length);
            }
            catch (Exception e)
            {
                MSRV.Stream.Device.Lib.Log(4, Name, e.Message, true);
            }
            finally
            {
                foreach (uint c in r.Allocated) SlibMemory.Free(c);
            }
            return r;
        }

        public void Close()
        {
            if (Session != null) StandInServer.Instance.Close(Session);
            Session = null;
            if (MSRV.Stream.RMI == this) MSRV.Stream.RMI = null;
            Forget();
        }
    }

    // маршрутизатор PG: локальный клиент PostgreSQL <-> PostgreSQL из настроек заменителя
    internal class PGRouter : SlibObject, IPGMSRVRouter
    {
        TCPStream Client;
        Socket PG;
        Conn Connection;
        bool Closed;

        public PGRouter(TCPStream Client)
        {
            this.Client = Client;
            try
            {
                PG = new Socket(SocketType.Stream, ProtocolType.Tcp);
                PG.Connect(StandInSettings.PGHost, StandInSettings.PGPort);
            }
            catch (SocketException e)
            {
                Forget();
                throw new COMException("PostgreSQL " + StandInSettings.PGHost + ":" + StandInSettings.PGPort + " недоступен: " + e.Message, E_FAIL);
            }
            Client.Router = this;
            Connection = StandInServer.Instance.OpenPG(Client.Address);
            Pump(Client.Socket, PG, false);
            Pump(PG, Client.Socket, true);
        }

        void Pump(Socket From, Socket To, bool FromPG)
        {
            new Thread(() =>
            {
                byte[] buf = new byte[65536];
                try
                {
                    int n;
                    while ((n = From.Receive(buf)) > 0)
                    {
                        To.Send(buf, 0, n, SocketFlags.None);
                        StandInServer.Instance.Count(Connection, FromPG, n);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                Close(FromPG);
            }) { IsBackground = true, Name = "PG router" }.Start();
        }

        // обрыв со стороны PostgreSQL - потеря соединения; закрытие клиентом - обычное завершение
        public void Close(bool Lost)
        {
            lock (this)
            {
                if (Closed) return;
                Closed = true;
            }
            PG.Close();
            Client.Socket.Close();
            StandInServer.Instance.CloseConn(Connection, false);
            if (Lost) Client.Lost();
            Forget();
        }
    }

    // нативная клиентская библиотека cslib
    public class CSLIB01 : ICSLIB01
    {
        ISLIBEventLogger Logger;

        internal void Log(uint ObjectType, string Name, string Event, bool Error)
        {
            try
            {
                if (Logger == null) return;
                if (Error) Logger._LogError(ObjectType, Name, Event);
                else Logger._LogNotify(ObjectType, Name, Event);
            }
            catch (Exception) { }
        }

        public void _SetEventLogger(ISLIBEventLogger Logger)
        {
            this.Logger = Logger;
        }

        public void _CreateTCPDevice(string Params, ITCPDeviceListener Listener, uint Ctx, out ITCPDevice Device)
        {
            XElement cfg = XElement.Parse(Params);
            TCPDevice d = new TCPDevice { Lib = this, Listener = Listener, Name = (string)cfg.Element("name") ?? "" };
            if (cfg.Element("port") != null)
            {
                try { d.Listen(int.Parse(cfg.Element("port").Value)); }
                catch (SocketException e)
                {
                    d.Close();
                    throw new COMException("Порт " + cfg.Element("port").Value + " занят: " + e.Message, SlibObject.E_FAIL);
                }
            }
            Device = d;
        }

        public void _CreateTCPStream(uint TCPHandle, string Address, int Port, uint Ctx, out ITCPStream Stream)
        {
            TCPDevice d = SlibObject.Get<TCPDevice>(TCPHandle);
            TCPStream s = new TCPStream { Device = d, Address = Address, Port = Port };
            lock (d.Streams) d.Streams.Add(s);
            Stream = s;
        }

        // устройства не блокируются: программы этого не вызывают
        public void _BlockDevice(uint DeviceHandle)
        {
        }

        // ссылки на объекты ведет сборщик мусора; освобождает их _Destroy*
        public void _ReleaseDevice(uint DeviceHandle, uint Ctx)
        {
        }

        public void _DestroyDevice(uint DeviceHandle, uint Ctx)
        {
            SlibObject.Find<TCPDevice>(DeviceHandle)?.Close();
        }

        public void _CreatePGMSRVRouter(uint ServerDeviceHandle, uint StreamHandle, string ServerAddress, int ServerPort, string ServerPassword, out IPGMSRVRouter Router)
        {
            SlibObject.Get<TCPDevice>(ServerDeviceHandle);
            TCPStream s = SlibObject.Get<TCPStream>(StreamHandle);
            StandInServer.Instance.CheckEndpoint(ServerAddress, ServerPort);
            Router = new PGRouter(s);
        }

        public void _ReleasePGMSRVRouter(uint RouterHandle)
        {
        }

        public void _DestroyPGMSRVRouter(uint RouterHandle)
        {
            SlibObject.Find<PGRouter>(RouterHandle)?.Close(false);
        }

        public void _GetPGMSRVRouter(uint StreamHandle, uint Ctx, out IPGMSRVRouter Router)
        {
            Router = SlibObject.Find<TCPStream>(StreamHandle)?.Router;
        }

        public void _GetConnectedPGMSRVRouter(uint StreamHandle, uint Ctx, out IPGMSRVRouter Router)
        {
            Router = SlibObject.Find<TCPStream>(StreamHandle)?.Router;
        }

        public void _CreateMSRVProto(uint DeviceSerial, string Password, int ProtoVersion, uint StreamHandle, uint Ctx, out IMSRVProto Proto)
        {
            TCPStream s = SlibObject.Get<TCPStream>(StreamHandle);
            s.MSRV = new MSRVProto { Stream = s };
            Proto = s.MSRV;
        }

        public void _GetMSRVProtoSTREAM(uint StreamHandle, uint Ctx, out IMSRVProto Proto)
        {
            Proto = SlibObject.Find<TCPStream>(StreamHandle)?.MSRV;
        }

        public void _ReleaseMSRVProto(uint ProtoHandle, uint Ctx)
        {
        }

        public void _DestroyMSRVProto(uint ProtoHandle, uint Ctx)
        {
            SlibObject.Find<MSRVProto>(ProtoHandle)?.Close();
        }

        public void _CreateRMIProto(uint MSRVProtoHandle, uint InterfaceHandle, IRMIReceiver Receiver, uint Ctx, out IRMIProto RMIProto)
        {
            MSRVProto msrv = SlibObject.Get<MSRVProto>(MSRVProtoHandle);
            if (msrv.ClientType != 14) throw new COMException("Клиент не объявлен как RMI", SlibObject.E_FAIL);
            RMIProto r = new RMIProto { MSRV = msrv, Interface = SlibObject.Get<RMIInterface>(InterfaceHandle), Receiver = Receiver };
            r.Session = StandInServer.Instance.Open(r);
            msrv.Stream.RMI = r;
            RMIProto = r;
        }

        public void _ReleaseRMIProto(uint ProtoHandle, uint Ctx)
        {
        }

        public void _DestroyRMIProto(uint ProtoHandle, uint Ctx)
        {
            SlibObject.Find<RMIProto>(ProtoHandle)?.Close();
        }

        public void _GetRMIProtoSTREAM(uint StreamHandle, uint Ctx, out IRMIProto RMIProto)
        {
            RMIProto = SlibObject.Find<TCPStream>(StreamHandle)?.RMI;
        }

        public void _CreateRMIInterface(string Name, out IRMIInterface RMIInterface)
        {
            RMIInterface = new RMIInterface();
        }

        public void _AllocMemory(uint Size, out uint Chunk)
        {
            Chunk = SlibMemory.Alloc(Size);
        }

        public void _SetMemory(uint Chunk, ref byte _Data, uint _Offset, uint _Size)
        {
            SlibMemory.Set(Chunk, MemoryMarshal.CreateReadOnlySpan(ref _Data, (int)_Size).ToArray(), _Offset);
        }
    }
}
