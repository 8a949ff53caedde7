using System;
using System.Text;
using System.Xml;
using ActivityMonitor01;
using SLibDLLLib;
using Xunit;

namespace Tests
{
    // Правила ServerRMIDefs, как их используют программы: XML устройств, коды ошибок, обратные вызовы сервера.
    // Память записей выделяет SLib._AllocMemory (32-битные адреса; в 64-битном тестовом процессе тоже).
    public class ServerRMIDefsTests
    {
        static ServerRMIDefs Rmi()
        {
            return new ServerRMIDefs { SLib = new CSLIB01() };
        }

        // вектор, положенный в память библиотеки, как его кладет сервер
        static uint Put(ServerRMIDefs R, byte[] Data)
        {
            uint p;
            R.SLib._AllocMemory((uint)Data.Length, out p);
            R.SLib._SetMemory(p, ref Data[0], 0, (uint)Data.Length);
            return p;
        }

        static XmlElement Xml(string Text)
        {
            XmlDocument d = new XmlDocument();
            d.LoadXml(Text);
            return d.DocumentElement;
        }

        [Fact]
        public void TcpDeviceXmlIsReadAndWrittenBack()
        {
            ServerRMIDefs.ServerTCPDevice d = new ServerRMIDefs.ServerTCPDevice();
            d.FromXML(Xml("<device type=\"2\" name=\"TCP-0\"><state>Запущено</state><port>9000</port></device>"));
            Assert.Equal(("TCP-0", 2, "TCP", 9000, "Запущено"), (d.Name, d.Type, d.TextType, d.Port, d.State));

            ServerRMIDefs.ServerTCPDevice back = new ServerRMIDefs.ServerTCPDevice();
            back.FromXML(Xml(d.ToXMLString()));
            Assert.Equal((d.Name, d.Port), (back.Name, back.Port));

            // без <port> порт 0; <newname> из нотификации devconfig
            d.FromXML(Xml("<devconfig type=\"2\" name=\"TCP-0\"><newname>TCP-1</newname></devconfig>"));
            Assert.Equal((0, "TCP-1"), (d.Port, d.NewName));
        }

        [Fact]
        public void ModemDeviceXmlKeepsSettingsAndInitStrings()
        {
            ServerRMIDefs.ServerModemDevice d = new ServerRMIDefs.ServerModemDevice();
            d.FromXML(Xml("<device type=\"3\" name=\"Modem-0\"><state>Остановлено</state><port>\\\\.\\COM3</port><speed>19200</speed>" +
                          "<databits>7</databits><stopbits>1</stopbits><parity>0</parity><init><![CDATA[AT&F]]></init><init>ATE0</init></device>"));
            Assert.Equal(("\\\\.\\COM3", 19200, 7, 1, 0), (d.Port, d.Speed, d.DataBits, d.StopBits, d.Parity));
            Assert.Equal(new[] { "AT&F", "ATE0" }, d.Inits);

            d.Inits.RemoveAt(0);
            ServerRMIDefs.ServerModemDevice back = new ServerRMIDefs.ServerModemDevice();
            back.FromXML(Xml(d.ToXMLString()));
            Assert.Equal((d.Port, d.Speed, "Modem-0"), (back.Port, back.Speed, back.Name));
            Assert.Equal(new[] { "ATE0" }, back.Inits);
        }

        [Fact]
        public void ErrorCodesOfTheServerHaveTheirTexts()
        {
            ServerRMIDefs r = new ServerRMIDefs();
            Assert.Equal("Устройство еще запущено", r.ErrorToString(6));
            Assert.Equal("не известная ошибка", r.ErrorToString(9));
        }

        [Fact]
        public void UseConnectionCallbackReadsConnectionTypeAfterAcceptAndAnswersAccept()
        {
            ServerRMIDefs r = Rmi();
            r.OnNotification = n => { };
            object[] got = null;
            r.OnUseConnection = (m, c, s, v, b, n, t) => { got = new object[] { m, c, s, v, b, n, t }; return true; };

            // [ cookie, connection, serial, size, version, baseversion, new, accept (out), connectiontype ]
            byte[] rec = new byte[36];
            uint[] f = { 7, 12, 501251, 6, Put(r, Encoding.Unicode.GetBytes("12\0")), 3, 1, 0, 2 };
            for (int i = 0; i < f.Length; i++) r.PutDWORD(ref rec, i * 4, f[i]);
            r._Invoke(0, 0, 13, ref rec[0], rec.Length);

            Assert.Equal(new object[] { 7u, 12u, 501251u, "12\0", 3u, true, 2 }, got);
            uint accept = 0;
            r.GetDWORD(ref rec, 28, ref accept);
            Assert.Equal(1u, accept);
        }

        [Fact]
        public void UsedConnectionLostAndNotifyCallbacksAreDispatched()
        {
            ServerRMIDefs r = Rmi();
            string note = null;
            uint lost = 0;
            r.OnNotification = n => note = n;
            r.OnUsedConnectionLost = (m, c) => lost = c;

            byte[] rec = new byte[12];
            r.PutDWORD(ref rec, 0, 7);
            r.PutDWORD(ref rec, 4, 12);
            r.PutDWORD(ref rec, 8, 0xFFFFFFFF);
            r._Invoke(0, 0, 18, ref rec[0], rec.Length);
            uint reserved = 1;
            r.GetDWORD(ref rec, 8, ref reserved);
            Assert.Equal((12u, 0u), (lost, reserved));

            // нотификация в cp1251: без поставщика кодировок в ServerRMIDefs она пришла бы пустой
            byte[] text = Encoding.GetEncoding(1251).GetBytes("<devicestate name=\"Модем\" state=\"Запущено\"/>\0");
            rec = new byte[8];
            r.PutDWORD(ref rec, 0, (uint)text.Length);
            r.PutDWORD(ref rec, 4, Put(r, text));
            r._Invoke(0, 0, 4, ref rec[0], rec.Length);
            Assert.Equal("<devicestate name=\"Модем\" state=\"Запущено\"/>\0", note);

            // нотификации не принимаются после AcceptNotification = false
            note = null;
            r.AcceptNotification = false;
            r._Invoke(0, 0, 4, ref rec[0], rec.Length);
            Assert.Null(note);
        }
    }
}
