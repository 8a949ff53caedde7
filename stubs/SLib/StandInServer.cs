// Заменитель нативной клиентской библиотеки cslib и сервера мониторинга (stubs/SLib):
// сервер мониторинга в том же процессе. Отвечает по имени на методы RMI, которые вызывают программы,
// из своего состояния (устройства, соединения, модули, журнал, дозвон, шаги задач, передача ПО) и
// рассылает клиентам нотификации (NotifyClient) при изменении этого состояния.
// Настройки - переменные окружения SLIB_* (StandInSettings), по умолчанию localhost.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using SLIBSTRUCTDEFS;

namespace SLibDLLLib
{
    internal static class StandInSettings
    {
        static string Env(string Name, string Default)
        {
            string v = Environment.GetEnvironmentVariable(Name);
            return string.IsNullOrEmpty(v) ? Default : v;
        }

        public static string ServerAddress { get { return Env("SLIB_SERVER_ADDRESS", "127.0.0.1"); } }
        public static int ServerPort { get { return int.Parse(Env("SLIB_SERVER_PORT", "9000")); } }
        public static string PGHost { get { return Env("SLIB_PG_HOST", "127.0.0.1"); } }
        public static int PGPort { get { return int.Parse(Env("SLIB_PG_PORT", "5432")); } }
        public static string PGDatabase { get { return Env("SLIB_PG_DATABASE", "energo"); } }
        public static string PGUser { get { return Env("SLIB_PG_USER", "postgres"); } }
        public static string PGPassword { get { return Env("SLIB_PG_PASSWORD", "postgres"); } }
        public static string FirmwareDir { get { return Env("SLIB_FIRMWARE_DIR", Path.Combine(Path.GetTempPath(), "SLibFirmware")); } }

        public static string ConnectionString
        {
            get
            {
                return new NpgsqlConnectionStringBuilder { Host = PGHost, Port = PGPort, Database = PGDatabase, Username = PGUser, Password = PGPassword }.ToString();
            }
        }
    }

    // соединение сервера: 1 - устройство, 2 - клиент, 3 - PG
    internal class Conn
    {
        public int Id, Type;
        public string Device = "", Address = "", Module = "", Activity = "", Stage = "";
        public long ActivityStart, CreateTime = StandInServer.Now(), SentTime, ReceivedTime;
        public uint Sent, Received;
        public uint Serial;
        public int Channel, ClientType;
        public string Firmware = "", Version = "", User = "";
        public Module UsedBy;
        public readonly Queue<byte[]> Replies = new Queue<byte[]>();
        public byte Seq;

        public XElement ToXml()
        {
            XElement c = new XElement("c", new XAttribute("id", Id), new XAttribute("t", Type),
                new XElement("d", Device), new XElement("a", Address), new XElement("m", Module),
                new XElement("aty", Activity), new XElement("as", Stage), new XElement("strt", ActivityStart),
                new XElement("crtt", CreateTime), new XElement("snt", Sent), new XElement("sntt", SentTime),
                new XElement("rcd", Received), new XElement("rcdt", ReceivedTime));
            if (Type == (int)CONNECTION_TYPE.CONNECTION_DEVICE)
                // тип устройства и сеть неизвестны, пока устройство не назвалось (0)
                c.Add(new XElement("srl", Serial), new XElement("dt", 0), new XElement("ntk", 0),
                      new XElement("ch", Channel), new XElement("fw", Firmware));
            if (Type == (int)CONNECTION_TYPE.CONNECTION_CLIENT)
                c.Add(new XElement("sft", Version), new XElement("clnt", ClientType), new XElement("u", User));
            return c;
        }

        public XElement ActivityXml()
        {
            return new XElement("activitychanged", new XAttribute("id", Id), new XAttribute("module", Module), new XAttribute("activity", Activity), new XAttribute("stage", Stage));
        }
    }

    internal class Module
    {
        public uint Cookie;
        public string Name;
        public Session Session;
    }

    // RMI-клиент сервера
    internal class Session
    {
        public RMIProto Proto;
        public Conn Conn;
        public bool Authorized, Notify, EventNotify;
        public byte[] Monitor = new byte[42];
        readonly BlockingCollection<string> Outbox = new BlockingCollection<string>();

        public Session(RMIProto Proto, Conn Conn)
        {
            this.Proto = Proto;
            this.Conn = Conn;
            new Thread(() =>
            {
                foreach (string n in Outbox.GetConsumingEnumerable())
                    if (Proto.Invoke("NotifyClient", r => r.SetAStr(1, n)) != null)
                        StandInServer.Instance.Count(Conn, true, Encoding.GetEncoding(1251).GetByteCount(n) + 1);
            }) { IsBackground = true, Name = "RMI notify" }.Start();
        }

        public void Post(string Notification)
        {
            if (!Outbox.IsAddingCompleted) Outbox.Add(Notification);
        }

        public void Close()
        {
            Outbox.CompleteAdding();
        }
    }

    internal class Device
    {
        public int Type;
        public string Name;
        public bool Started;
        public int Port;
        public string ComPort = "COM1";
        public int Speed = 9600, DataBits = 8, StopBits = 0, Parity = 2;
        public List<string> Inits = new List<string>();

        public string State { get { return Started ? "Запущено" : "Остановлено"; } }

        public XElement ToXml(string Root)
        {
            XElement d = new XElement(Root, new XAttribute("type", Type), new XAttribute("name", Name), new XElement("state", State));
            if (Type == (int)DEVICE_TYPE.DT_TCP)
                d.Add(new XElement("port", Port));
            if (Type == (int)DEVICE_TYPE.DT_MODEM)
            {
                d.Add(new XElement("port", ComPort), new XElement("speed", Speed), new XElement("databits", DataBits),
                      new XElement("stopbits", StopBits), new XElement("parity", Parity));
                foreach (string i in Inits) d.Add(new XElement("init", new XCData(i)));
            }
            return d;
        }

        // параметры из <config>: присутствующие элементы заменяют текущие; false - ошибка разбора
        public bool Apply(XElement Cfg)
        {
            try
            {
                if (Type == (int)DEVICE_TYPE.DT_TCP && Cfg.Element("port") != null)
                    Port = int.Parse(Cfg.Element("port").Value);
                if (Type == (int)DEVICE_TYPE.DT_MODEM)
                {
                    if (Cfg.Element("port") != null) ComPort = Cfg.Element("port").Value;
                    if (Cfg.Element("speed") != null) Speed = int.Parse(Cfg.Element("speed").Value);
                    if (Cfg.Element("databits") != null) DataBits = int.Parse(Cfg.Element("databits").Value);
                    if (Cfg.Element("stopbits") != null) StopBits = int.Parse(Cfg.Element("stopbits").Value);
                    if (Cfg.Element("parity") != null) Parity = int.Parse(Cfg.Element("parity").Value);
                    if (Cfg.Element("port") != null) Inits = Cfg.Elements("init").Select(e => e.Value).ToList();
                }
            }
            catch (FormatException)
            {
                return false;
            }
            return true;
        }
    }

    internal class FirmwareFile
    {
        public string FileName, Comment;
        public uint Size;
        public SortedDictionary<uint, byte[]> Parts = new SortedDictionary<uint, byte[]>();
    }

    internal class StandInServer
    {
        public static readonly StandInServer Instance = new StandInServer();

        readonly object Lock = new object();
        readonly List<Device> Devices = new List<Device>();
        readonly List<Conn> Conns = new List<Conn>();
        readonly List<Session> Sessions = new List<Session>();
        readonly List<Module> Modules = new List<Module>();
        readonly Dictionary<uint, FirmwareFile> Transfers = new Dictionary<uint, FirmwareFile>();
        int NextConn = 1;
        uint NextCookie = 1;
        byte[] SysLog = new byte[42];
        long LogSize;
        DateTime LogStart = DateTime.Now;
        uint[] Redial = new uint[5];
        uint[] TaskSteps = new uint[2];

        public static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // адрес и порт сервера из настроек; "localhost" и 127.0.0.1 - один и тот же узел
        public void CheckEndpoint(string Address, int Port)
        {
            bool same = string.Equals(Address, StandInSettings.ServerAddress, StringComparison.OrdinalIgnoreCase);
            try
            {
                same = same || Dns.GetHostAddresses(Address).Intersect(Dns.GetHostAddresses(StandInSettings.ServerAddress)).Any();
            }
            catch (Exception) { }
            if (!same || Port != StandInSettings.ServerPort)
                throw new COMException("Сервер " + Address + ":" + Port + " не отвечает", SlibObject.E_FAIL);
        }

        Conn NewConn(int Type)
        {
            Conn c = new Conn { Id = NextConn++, Type = Type };
            Conns.Add(c);
            return c;
        }

        public void Count(Conn C, bool Sent, int Bytes)
        {
            lock (Lock)
            {
                if (Sent) { C.Sent += (uint)Bytes; C.SentTime = Now(); }
                else { C.Received += (uint)Bytes; C.ReceivedTime = Now(); }
            }
        }

        static string Text(XElement X)
        {
            return X.ToString(SaveOptions.DisableFormatting);
        }

        // нотификация всем клиентам, включившим SetNotifications
        void Broadcast(XElement X)
        {
            List<Session> l;
            lock (Lock) l = Sessions.Where(s => s.Notify).ToList();
            foreach (Session s in l) s.Post(Text(X));
        }

        // событие журнала: объект 0..6 (slib, device, stream, msrv, rmi, msrvpg, pgmsrv), тип 0..5 (n, e, w, s, i, c)
        // получают клиенты, включившие SetEventNotifications и подписанные SetMonitorLog
        public void Log(int Obj, int Ev, string Name, string Event)
        {
            List<Session> l;
            lock (Lock)
            {
                if (SysLog[Obj * 6 + Ev] == 1)
                    LogSize += Encoding.GetEncoding(1251).GetByteCount(DateTime.Now + "\t" + Name + "\t" + Event + "\r\n");
                l = Sessions.Where(s => s.EventNotify && s.Monitor[Obj * 6 + Ev] == 1).ToList();
            }
            // время события - секунды от 01.01.0001 (так его читает ActivityMonitor01)
            XElement ev = new XElement("ev", new XAttribute("t", DateTime.Now.Ticks / TimeSpan.TicksPerSecond), new XAttribute("th", Environment.CurrentManagedThreadId),
                new XAttribute("ot", Obj), new XAttribute("et", Ev), new XAttribute("n", Name), Event);
            foreach (Session s in l) s.Post(Text(ev));
        }

        public Session Open(RMIProto Proto)
        {
            Session s;
            lock (Lock)
            {
                Conn c = NewConn((int)CONNECTION_TYPE.CONNECTION_CLIENT);
                c.Device = "RMI";
                c.Address = Proto.MSRV.Stream.Address;
                c.ClientType = -1;
                s = new Session(Proto, c);
                Sessions.Add(s);
            }
            Broadcast(new XElement("newconnection", s.Conn.ToXml()));
            Log(3, 0, "MSRV", "Подключен клиент RMI, соединение " + s.Conn.Id);
            return s;
        }

        public void Close(Session S)
        {
            lock (Lock)
            {
                Sessions.Remove(S);
                foreach (Conn c in Conns.Where(c => c.UsedBy != null && c.UsedBy.Session == S))
                    c.UsedBy = null;
                Modules.RemoveAll(m => m.Session == S);
            }
            S.Close();
            CloseConn(S.Conn, false);
            Log(3, 0, "MSRV", "Отключен клиент RMI, соединение " + S.Conn.Id);
        }

        public Conn OpenPG(string Address)
        {
            Conn c;
            lock (Lock)
            {
                c = NewConn(3);
                c.Device = "PGClients";
                c.Address = Address;
            }
            Broadcast(new XElement("newconnection", c.ToXml()));
            Log(5, 0, "MSRVPG", "Открыто соединение с базой данных " + c.Id);
            return c;
        }

        // закрытие соединения; Lost - соединение потеряно у модуля, который им пользуется
        public void CloseConn(Conn C, bool Lost)
        {
            Module m;
            lock (Lock)
            {
                if (!Conns.Remove(C)) return;
                m = C.UsedBy;
                C.UsedBy = null;
            }
            if (Lost && m != null)
                m.Session.Proto.Invoke("UsedConnectionLost", r => { r.Set(0, m.Cookie); r.Set(1, (uint)C.Id); });
            Broadcast(new XElement("connectionlost", new XAttribute("id", C.Id)));
            Log(C.Type == 3 ? 6 : 2, 0, C.Device, "Соединение " + C.Id + " закрыто");
        }

        Device FindDevice(string Name)
        {
            return Devices.Find(d => d.Name == Name);
        }

        // соединения устройства теряются при его остановке или удалении
        void LoseConnections(string DeviceName)
        {
            List<Conn> l;
            lock (Lock) l = Conns.Where(c => c.Type == (int)CONNECTION_TYPE.CONNECTION_DEVICE && c.Device == DeviceName).ToList();
            foreach (Conn c in l) CloseConn(c, true);
        }

        public void Call(Session S, RMIRecord R)
        {
            string name = R.Method.Name;
            Count(S.Conn, false, R.Data.Length);
            if (!S.Authorized && name != "GetVersion" && name != "Authorize")
                throw new UnauthorizedAccessException("Клиент не авторизован");

            switch (name)
            {
                case "GetVersion":
                    Version ver = typeof(StandInServer).Assembly.GetName().Version;
                    R.Set(0, (ulong)ver.Major);
                    R.Set(1, (ulong)ver.Minor);
                    R.Set(2, (ulong)ver.Build);
                    break;
                case "Authorize": Authorize(S, R); break;
                case "EnumDevices":
                    lock (Lock) R.SetStr(1, Text(new XElement("devices", Devices.Select(d => d.ToXml("device")))));
                    break;
                case "EnumConnections":
                    lock (Lock) R.SetAStr(1, Text(new XElement("connections", Conns.Select(c => c.ToXml()))));
                    break;
                case "GetConnectionStats":
                    lock (Lock)
                    {
                        Conn c = Conns.Find(x => x.Id == R.DW(0)) ?? throw new COMException("Соединение " + R.DW(0) + " не найдено", SlibObject.E_FAIL);
                        R.Set(1, c.Sent);
                        R.Set(2, (ulong)c.SentTime);
                        R.Set(3, c.Received);
                        R.Set(4, (ulong)c.ReceivedTime);
                    }
                    break;
                case "CreateDevice": R.Set(2, CreateDevice(R.Str(1))); break;
                case "StartDevice": R.Set(2, StartStop(R.Str(1), true)); break;
                case "StopDevice": R.Set(2, StartStop(R.Str(1), false)); break;
                case "DeleteDevice": R.Set(2, DeleteDevice(R.Str(1))); break;
                case "ConfigDevice": R.Set(2, ConfigDevice(R.Str(1))); break;
                case "ConnectModule":
                    lock (Lock)
                    {
                        Module m = new Module { Cookie = NextCookie++, Name = R.Str(1), Session = S };
                        Modules.Add(m);
                        S.Conn.Module = m.Name;
                        R.Set(2, m.Cookie);
                    }
                    R.Set(3, 0);
                    break;
                case "ConnectToDevice": ConnectToDevice(S, R); break;
                case "UsedConnectionSetActivity": R.Set(6, SetActivity(S, R.DW(0), R.DW(1), R.Str(3), R.Str(5))); break;
                case "UsedConnectionSetActivityStage": R.Set(4, SetActivity(S, R.DW(0), R.DW(1), null, R.Str(3))); break;
                case "UsedConnectionCmd": R.Set(7, Command(S, R)); break;
                case "UsedConnectionRead": R.Set(7, Read(S, R)); break;
                case "UsedConnectionRelease": R.Set(3, Release(S, R.DW(0), R.DW(1), R.DW(2))); break;
                case "UserAdded":
                    Log(4, 0, "RMI", "Добавлен пользователь " + R.Str(1));
                    break;
                case "UserRemoved":
                    // сеансы удаленного пользователя теряют авторизацию
                    lock (Lock) foreach (Session s in Sessions.Where(x => x.Conn.User == R.Str(1))) s.Authorized = false;
                    Log(4, 0, "RMI", "Удален пользователь " + R.Str(1));
                    break;
                case "GetPostgre":
                    R.SetStr(1, StandInSettings.PGUser);
                    R.SetStr(3, StandInSettings.PGPassword);
                    R.SetStr(5, StandInSettings.PGDatabase);
                    R.Set(6, 0);
                    break;
                case "NewImmediateTask":
                    Log(4, 0, "RMI", "Задание " + R.DW(0) + " поставлено на немедленное выполнение");
                    R.Set(1, 0);
                    break;
                case "SetNotifications":
                    S.Notify = R.DW(0) != 0;
                    R.Set(1, 0);
                    break;
                case "SetEventNotifications":
                    S.EventNotify = R.DW(0) != 0;
                    R.Set(1, 0);
                    break;
                case "BeginFirmwareTransfer": BeginFirmware(R); break;
                case "FirmwareTransfer":
                    lock (Lock)
                    {
                        FirmwareFile f;
                        if (Transfers.TryGetValue(R.DW(0), out f)) f.Parts[R.DW(1)] = R.Vector(4);
                        R.Set(5, f != null ? 0u : 1u);
                    }
                    break;
                case "EndFirmwareTransfer": R.Set(1, EndFirmware(S, R.DW(0))); break;
                case "CancelFirmwareTransfer":
                    lock (Lock) R.Set(1, Transfers.Remove(R.DW(0)) ? 0u : 1u);
                    break;
                case "RemoveFirmware": R.Set(1, RemoveFirmware(R.DW(0))); break;
                case "GetSysLog":
                    lock (Lock) R.SetVector(1, (byte[])SysLog.Clone());
                    R.Set(2, 0);
                    break;
                case "SetSysLog":
                    {
                        byte[] v = R.Vector(1);
                        if (v.Length == 42) lock (Lock) SysLog = v;
                        R.Set(2, v.Length == 42 ? 0u : 1u);
                        Log(0, 0, "SLIB", "Изменены параметры журнала сервера");
                    }
                    break;
                case "GetSysLogStats":
                    lock (Lock)
                    {
                        // дата, как у ctime, кончается переводом строки (JaldeZa отрезает его вместе с нулем)
                        R.SetStr(1, LogStart.ToString("dd.MM.yyyy HH:mm:ss") + "\n");
                        R.Set(2, (ulong)LogSize);
                    }
                    R.Set(3, 0);
                    break;
                case "CleanLog":
                    lock (Lock)
                    {
                        LogSize = 0;
                        LogStart = DateTime.Now;
                    }
                    R.Set(0, 0);
                    break;
                case "SetMonitorLog":
                    {
                        byte[] v = R.Vector(1);
                        if (v.Length == 42) S.Monitor = v;
                        R.Set(2, v.Length == 42 ? 0u : 1u);
                    }
                    break;
                case "GetRedial":
                    lock (Lock) for (int i = 0; i < 5; i++) R.Set(i, Redial[i]);
                    R.Set(5, 0);
                    break;
                case "SetRedial":
                    lock (Lock) for (int i = 0; i < 5; i++) Redial[i] = R.DW(i);
                    R.Set(5, 0);
                    Log(0, 0, "SLIB", "Изменены параметры дозвона");
                    break;
                case "GetTaskSteps":
                    lock (Lock) { R.Set(0, TaskSteps[0]); R.Set(1, TaskSteps[1]); }
                    R.Set(2, 0);
                    break;
                case "SetTaskSteps":
                    lock (Lock) { TaskSteps[0] = R.DW(0); TaskSteps[1] = R.DW(1); }
                    R.Set(2, 0);
                    Log(0, 0, "SLIB", "Изменены шаги задач");
                    break;
                default:
                    throw new COMException("Метод " + name + " сервером не поддерживается", SlibObject.E_FAIL);
            }
            Count(S.Conn, true, R.Data.Length);
        }

        // запрос к базе данных из настроек заменителя с параметрами (имя, значение, ...); первое значение ответа
        static object Db(string Sql, params object[] NameValue)
        {
            using (NpgsqlConnection c = new NpgsqlConnection(StandInSettings.ConnectionString))
            {
                c.Open();
                NpgsqlCommand cmd = new NpgsqlCommand(Sql, c);
                for (int i = 0; i < NameValue.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)NameValue[i], NameValue[i + 1]);
                return cmd.ExecuteScalar();
            }
        }

        // Authorize: логин и md5 пароля сверяются с таблицей "User" базы данных
        void Authorize(Session S, RMIRecord R)
        {
            string user = R.Str(5);
            long found;
            try
            {
                found = (long)Db("SELECT count(*) FROM \"User\" WHERE \"Login\"=@login AND \"Password\"=md5(@password)", "login", user, "password", R.Str(7));
            }
            catch (Exception e)
            {
                Log(4, 1, "RMI", "База данных недоступна: " + e.Message);
                throw new COMException("База данных недоступна: " + e.Message, SlibObject.E_FAIL);
            }
            if (found == 0)
            {
                Log(4, 1, "RMI", "Отказано в доступе: " + user);
                throw new UnauthorizedAccessException("Отказано в доступе");
            }
            lock (Lock)
            {
                S.Authorized = true;
                S.Conn.User = user;
                S.Conn.ClientType = (int)R.Scalar(0);
                S.Conn.Version = R.Scalar(1) + "." + R.Scalar(2) + "." + R.Scalar(3);
            }
            Broadcast(new XElement("userauthorized", new XAttribute("id", S.Conn.Id), new XAttribute("user", user)));
            Broadcast(new XElement("userconfigured", new XAttribute("id", S.Conn.Id), new XAttribute("clienttype", S.Conn.ClientType), new XAttribute("version", S.Conn.Version)));
            Log(4, 0, "RMI", "Авторизован пользователь " + user);
        }

        uint CreateDevice(string Params)
        {
            Device d = new Device();
            try
            {
                XElement cfg = XElement.Parse(Params);
                d.Name = (string)cfg.Attribute("name");
                if (d.Name == null || !int.TryParse((string)cfg.Attribute("type"), out d.Type) || d.Type < (int)DEVICE_TYPE.DT_TCP || d.Type > (int)DEVICE_TYPE.DT_USB || !d.Apply(cfg))
                    return (uint)RMI_ERROR.RMI_ERROR_CANNOT_INTERPRET_XML;
            }
            catch (XmlException)
            {
                return (uint)RMI_ERROR.RMI_ERROR_CANNOT_INTERPRET_XML;
            }
            lock (Lock)
            {
                if (FindDevice(d.Name) != null) return (uint)RMI_ERROR.RMI_DEVICE_ALREADY_EXISTS;
                Devices.Add(d);
            }
            Broadcast(d.ToXml("deviceadded"));
            Log(1, 0, d.Name, "Устройство создано");
            return 0;
        }

        uint StartStop(string Name, bool Start)
        {
            lock (Lock)
            {
                Device d = FindDevice(Name);
                if (d == null) return (uint)RMI_ERROR.RMI_DEVICE_NOT_FOUND;
                if (d.Started == Start) return (uint)(Start ? RMI_ERROR.RMI_DEVICE_ALREADY_STARTED : RMI_ERROR.RMI_DEVICE_ALREADY_STOPPED);
                d.Started = Start;
            }
            if (!Start) LoseConnections(Name);
            Broadcast(new XElement("devicestate", new XAttribute("name", Name), new XAttribute("state", Start ? "Запущено" : "Остановлено")));
            Log(1, 0, Name, Start ? "Устройство запущено" : "Устройство остановлено");
            return 0;
        }

        uint DeleteDevice(string Name)
        {
            lock (Lock)
            {
                Device d = FindDevice(Name);
                if (d == null) return (uint)RMI_ERROR.RMI_DEVICE_NOT_FOUND;
                if (d.Started) return (uint)RMI_ERROR.RMI_DEVICE_STILL_STARTED;
                Devices.Remove(d);
            }
            Broadcast(new XElement("devicedeleted", new XAttribute("name", Name)));
            Log(1, 0, Name, "Устройство удалено");
            return 0;
        }

        uint ConfigDevice(string Params)
        {
            XElement cfg, note;
            try
            {
                cfg = XElement.Parse(Params);
            }
            catch (XmlException)
            {
                return (uint)RMI_ERROR.RMI_ERROR_CANNOT_INTERPRET_XML;
            }
            string name = (string)cfg.Attribute("name"), newname = (string)cfg.Element("newname") ?? name;
            lock (Lock)
            {
                Device d = FindDevice(name);
                if (d == null) return (uint)RMI_ERROR.RMI_DEVICE_NOT_FOUND;
                if ((string)cfg.Attribute("type") != d.Type.ToString() || newname == "") return (uint)RMI_ERROR.RMI_ERROR_CANNOT_INTERPRET_XML;
                if (newname != name && FindDevice(newname) != null) return (uint)RMI_ERROR.RMI_DEVICE_ALREADY_EXISTS;
                Device n = new Device { Type = d.Type, Port = d.Port, ComPort = d.ComPort, Speed = d.Speed, DataBits = d.DataBits, StopBits = d.StopBits, Parity = d.Parity, Inits = d.Inits };
                if (!n.Apply(cfg)) return (uint)RMI_ERROR.RMI_ERROR_CANNOT_INTERPRET_XML;
                d.Apply(cfg);
                d.Name = newname;
                // devconfig: прежнее имя в атрибуте, новое в <newname>
                note = d.ToXml("devconfig");
                note.SetAttributeValue("name", name);
                note.Add(new XElement("newname", newname));
                foreach (Conn c in Conns.Where(c => c.Type == (int)CONNECTION_TYPE.CONNECTION_DEVICE && c.Device == name)) c.Device = newname;
            }
            Broadcast(note);
            Log(1, 0, newname, "Изменена конфигурация устройства " + name);
            return 0;
        }

        void ConnectToDevice(Session S, RMIRecord R)
        {
            string device = R.Str(2), address = R.Str(4);
            uint error = 0;
            Conn c = null;
            Module m;
            Device d;
            lock (Lock)
            {
                m = Modules.Find(x => x.Cookie == R.DW(0) && x.Session == S);
                d = FindDevice(device);
                if (d == null) error = (uint)RMI_ERROR.RMI_DEVICE_NOT_FOUND;
                else if (!d.Started) error = (uint)RMI_ERROR.RMI_DEVICE_ALREADY_STOPPED;
                else if (m == null || d.Type != (int)DEVICE_TYPE.DT_MODEM) error = (uint)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
                else
                {
                    c = NewConn((int)CONNECTION_TYPE.CONNECTION_DEVICE);
                    c.Device = device;
                    c.Address = address;
                    c.Serial = R.DW(5);
                    c.Channel = (int)CHANNEL_TYPE.SCT_GSM_DATA;
                }
            }
            R.Set(11, c != null ? (uint)c.Id : 0);
            R.Set(12, error);
            if (c == null) return;

            // модем: строки инициализации и набор номера, ответ CONNECT
            Count(c, true, d.Inits.Sum(i => i.Length + 1) + ("ATD" + address + "\r").Length);
            Count(c, false, ("CONNECT " + d.Speed + "\r").Length);
            Broadcast(new XElement("newconnection", c.ToXml()));
            Log(2, 4, device, "Набор номера " + address + ", соединение " + c.Id);

            // после дозвона соединение предлагается модулю, запросившему его (UseConnection);
            // занятым им оно помечается до вызова: клиент начинает работать с ним прямо в обработчике
            new Thread(() =>
            {
                Thread.Sleep(1000);
                lock (Lock) { c.UsedBy = m; c.Module = m.Name; }
                RMIRecord a = m.Session.Proto.Invoke("UseConnection", r =>
                {
                    r.Set(0, m.Cookie); r.Set(1, (uint)c.Id); r.Set(2, c.Serial); r.SetStr(4, c.Firmware);
                    r.Set(5, 0); r.Set(6, 1); r.Set(8, (uint)c.Channel);
                });
                bool taken;
                lock (Lock)
                {
                    taken = a != null && a.DW(7) == 1 && Conns.Contains(c);
                    if (!taken) { c.UsedBy = null; c.Module = ""; }
                }
                if (taken)
                    Broadcast(c.ActivityXml());
                else
                    CloseConn(c, false);
            }) { IsBackground = true }.Start();
        }

        // соединение, которым пользуется модуль клиента
        Conn Used(Session S, uint Cookie, uint Id)
        {
            return Conns.Find(c => c.Id == Id && c.UsedBy != null && c.UsedBy.Cookie == Cookie && c.UsedBy.Session == S);
        }

        uint SetActivity(Session S, uint Cookie, uint Id, string Activity, string Stage)
        {
            XElement note;
            lock (Lock)
            {
                Conn c = Used(S, Cookie, Id);
                if (c == null) return (uint)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
                if (Activity != null)
                {
                    c.Activity = Activity;
                    c.ActivityStart = Now();
                }
                c.Stage = Stage;
                note = c.ActivityXml();
            }
            Broadcast(note);
            Log(2, 3, "Соединение " + Id, (Activity ?? "") + " " + Stage);
            return 0;
        }

        // команда устройству; ответ устройства: серийный номер, тип запроса, адрес, команда, состояние, номер, сумма
        uint Command(Session S, RMIRecord R)
        {
            byte[] data = R.Vector(6);
            lock (Lock)
            {
                Conn c = Used(S, R.DW(0), R.DW(1));
                if (c == null) return (uint)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
                byte[] reply = new byte[10];
                BitConverter.GetBytes(c.Serial).CopyTo(reply, 0);
                reply[4] = (byte)R.Scalar(2);
                reply[5] = (byte)R.Scalar(3);
                reply[6] = (byte)R.Scalar(4);
                reply[7] = 0;
                reply[8] = ++c.Seq;
                for (int i = 0; i < 9; i++) reply[9] += reply[i];
                c.Replies.Enqueue(reply);
                c.Sent += (uint)(3 + data.Length);
                c.Received += (uint)reply.Length;
                c.SentTime = c.ReceivedTime = Now();
            }
            Log(2, 4, "Соединение " + R.DW(1), "Команда " + R.Scalar(4) + ", данных " + data.Length);
            return 0;
        }

        uint Read(Session S, RMIRecord R)
        {
            byte[] reply;
            lock (Lock)
            {
                Conn c = Used(S, R.DW(0), R.DW(1));
                if (c == null || c.Replies.Count == 0)
                {
                    Log(2, 2, "Соединение " + R.DW(1), "Нет ответа устройства");
                    return (uint)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
                }
                reply = c.Replies.Dequeue();
            }
            R.Set(2, reply[4]);
            R.Set(3, 0);
            R.SetVector(5, reply);
            return 0;
        }

        uint Release(Session S, uint Cookie, uint Id, uint Close)
        {
            Conn c;
            XElement note;
            lock (Lock)
            {
                c = Used(S, Cookie, Id);
                if (c == null) return (uint)MSRV_ERROR.MSRV_UNKNOWN_ERROR;
                c.UsedBy = null;
                c.Module = c.Activity = c.Stage = "";
                note = c.ActivityXml();
            }
            if (Close != 0) CloseConn(c, false);
            else Broadcast(note);
            return 0;
        }

        void BeginFirmware(RMIRecord R)
        {
            FirmwareFile f = new FirmwareFile { FileName = R.Str(1), Comment = R.Str(3), Size = R.DW(4) };
            uint error = 0, cookie = 0;
            try
            {
                if ((long)Db("SELECT count(*) FROM \"Firmware\" WHERE \"FileName\"=@name", "name", f.FileName) != 0) error = 1;
            }
            catch (Exception e)
            {
                Log(4, 1, "RMI", "Передача ПО: " + e.Message);
                error = 1;
            }
            lock (Lock)
            {
                if (Transfers.Values.Any(t => t.FileName == f.FileName)) error = 1;
                if (error == 0)
                {
                    cookie = NextCookie++;
                    Transfers[cookie] = f;
                }
            }
            R.Set(5, cookie);
            R.Set(6, error);
        }

        // файл ПО собирается по номерам частей, сохраняется в каталог ПО и записывается в таблицу "Firmware"
        uint EndFirmware(Session S, uint Cookie)
        {
            FirmwareFile f;
            lock (Lock)
            {
                if (!Transfers.TryGetValue(Cookie, out f)) return 1;
                Transfers.Remove(Cookie);
            }
            byte[] all = f.Parts.Values.SelectMany(p => p).ToArray();
            if (all.Length < f.Size)
            {
                Log(4, 1, "RMI", "Файл ПО " + f.FileName + " передан не полностью");
                return 1;
            }
            try
            {
                Directory.CreateDirectory(StandInSettings.FirmwareDir);
                File.WriteAllBytes(Path.Combine(StandInSettings.FirmwareDir, Path.GetFileName(f.FileName)), all.Take((int)f.Size).ToArray());
                Db("INSERT INTO \"Firmware\"(\"FileName\", \"Comment\", \"UserName\", \"Date\") VALUES (@name, @comment, @user, now())",
                    "name", f.FileName, "comment", f.Comment, "user", S.Conn.User);
            }
            catch (Exception e)
            {
                Log(4, 1, "RMI", "Сохранение ПО " + f.FileName + ": " + e.Message);
                return 1;
            }
            Log(4, 0, "RMI", "Установлено ПО " + f.FileName);
            return 0;
        }

        uint RemoveFirmware(uint Id)
        {
            try
            {
                string name = Db("DELETE FROM \"Firmware\" WHERE \"id\"=@id RETURNING \"FileName\"", "id", (int)Id) as string;
                if (name == null) return 1;
                File.Delete(Path.Combine(StandInSettings.FirmwareDir, Path.GetFileName(name)));
            }
            catch (Exception e)
            {
                Log(4, 1, "RMI", "Удаление ПО: " + e.Message);
                return 1;
            }
            Log(4, 0, "RMI", "Удалено ПО " + Id);
            return 0;
        }
    }
}
