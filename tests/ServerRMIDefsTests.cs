/*
 * Checks the ServerRMIDefs helpers that programs rely on. These are the little-endian scalar
 * packing, UTF-16 strings and byte vectors passed as a size plus a 32-bit pointer, and code-page
 * 1251 strings. The file also covers reading and writing device XML, error texts, and how _Invoke
 * dispatches server callbacks by number to the On* delegates. Test data that the server would
 * supply is placed in library memory through Put, and pointers written by ServerRMIDefs are read
 * back through Read.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using ActivityMonitor01;
using SLibDLLLib;
using Xunit;

namespace Tests
{
    // Правила ServerRMIDefs, как их используют программы: записи RMI, строки, XML устройств, коды ошибок.
    // Память записей выделяет SLib._AllocMemory (32-битные адреса; в 64-битном тестовом процессе тоже).
    public class ServerRMIDefsTests
    {
        static ServerRMIDefs Rmi()
        {
            return new ServerRMIDefs { SLib = new CSLIB01() };
        }

        static byte[] Read(uint Ptr, int Size)
        {
            byte[] b = new byte[Size];
            // Ptr is a 32-bit library address, widened to IntPtr for the copy.
            Marshal.Copy(new IntPtr(Ptr), b, 0, Size);
            return b;
        }

        // вектор, положенный в память библиотеки, как его кладет сервер
        static uint Put(ServerRMIDefs R, byte[] Data)
        {
            uint p;
            R.SLib._AllocMemory((uint)Data.Length, out p);
            R.SLib._SetMemory(p, ref Data[0], 0, (uint)Data.Length);
            return p;
        }

        [Fact]
        public void ScalarsArePackedLittleEndianOneAfterAnother()
        {
            ServerRMIDefs r = Rmi();
            byte[] buff = new byte[17];
            int offs = r.PutByte(ref buff, 0, 0x11);
            offs = r.PutWORD(ref buff, offs, 0x2233);
            offs = r.PutDWORD(ref buff, offs, 0x44556677);
            offs = r.PutLONGLONG(ref buff, offs, 0x8899AABBCCDDEEFF);
            offs = r.PutWORD(ref buff, offs, 1);
            // The offsets advance by each field's width: 1, 3, 7, 15, and finally 17 after the
            // trailing WORD. Each Put returns the next offset.
            Assert.Equal(17, offs);
            // Every value is stored low byte first, for example 0x2233 becomes 0x33, 0x22.
            Assert.Equal(new byte[] { 0x11, 0x33, 0x22, 0x77, 0x66, 0x55, 0x44, 0xFF, 0xEE, 0xDD, 0xCC, 0xBB, 0xAA, 0x99, 0x88, 1, 0 }, buff);

            byte b = 0; ushort w = 0; uint dw = 0; ulong ll = 0;
            offs = r.GetByte(ref buff, 0, ref b);
            offs = r.GetWORD(ref buff, offs, ref w);
            offs = r.GetDWORD(ref buff, offs, ref dw);
            r.GetLONGLONG(ref buff, offs, ref ll);
            Assert.Equal((0x11, 0x2233, 0x44556677u, 0x8899AABBCCDDEEFFul), (b, w, dw, ll));
        }

        [Fact]
        public void StringIsPutAsUtf16WithNulAndItsSizeBeforeThePointer()
        {
            ServerRMIDefs r = Rmi();
            byte[] buff = new byte[16];
            // как в Authorize: после 4 WORD длина (offs) и указатель (offs + 4)
            int offs = r.PutString(ref buff, 8 + 4, 8, "Админ");
            Assert.Equal(16, offs);
            uint size = 0, ptr = 0;
            r.GetDWORD(ref buff, 8, ref size);
            r.GetDWORD(ref buff, 12, ref ptr);
            // Five characters plus the terminating NUL, at 2 bytes each, give 12.
            Assert.Equal(12u, size);
            Assert.Equal(Encoding.Unicode.GetBytes("Админ\0"), Read(ptr, 12));

            string back = "";
            r.GetString(ref buff, 12, 8, ref back);
            Assert.Equal("Админ\0", back); // строка возвращается с завершающим нулем, как в GetAString

            buff = new byte[8];
            r.PutString(ref buff, 4, 0, "");
            r.GetDWORD(ref buff, 0, ref size);
            // An empty string still takes 2 bytes, for its NUL.
            Assert.Equal(2u, size);
        }

        [Fact]
        public void VectorRoundTripsAndEmptyOneHasZeroSize()
        {
            ServerRMIDefs r = Rmi();
            byte[] buff = new byte[12];
            r.PutVector(ref buff, 4, 0, new byte[] { 1, 2, 3 });
            byte[] v = null;
            // GetVector returns the pointer offset plus 4, like GetString.
            Assert.Equal(8, r.GetVector(ref buff, 4, 0, ref v));
            Assert.Equal(new byte[] { 1, 2, 3 }, v);

            r.PutVector(ref buff, 4, 0, new byte[0]);
            r.GetVector(ref buff, 4, 0, ref v);
            Assert.Empty(v);

            string s = "x";
            r.GetString(ref buff, 4, 0, ref s);
            // A zero-size field replaces the old value with an empty string instead of leaving
            // "x".
            Assert.Equal("", s);
        }

        [Fact]
        public void AStringIsDecodedFromCodePage1251()
        {
            // без поставщика кодировок GetEncoding(1251) бросает, и строка осталась бы прежней
            ServerRMIDefs r = Rmi();
            byte[] text = { 0xCF, 0xF0, 0xE8, 0xE2, 0xE5, 0xF2, 0x3C, 0x63, 0x3E, 0 }; // "Привет<c>" в 1251
            byte[] buff = new byte[8];
            // The size counts the trailing zero byte, so it is 10 here.
            r.PutDWORD(ref buff, 0, (uint)text.Length);
            r.PutDWORD(ref buff, 4, Put(r, text));
            string s = "";
            Assert.Equal(8, r.GetAString(ref buff, 4, 0, ref s));
            // The decoded string keeps its terminating NUL.
            Assert.Equal("Привет<c>\0", s);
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
            // Type 2 is shown as "TCP". The state text is taken from the <state> element.
            Assert.Equal(("TCP-0", 2, "TCP", 9000, "Запущено"), (d.Name, d.Type, d.TextType, d.Port, d.State));

            ServerRMIDefs.ServerTCPDevice back = new ServerRMIDefs.ServerTCPDevice();
            // Serializing and then parsing again keeps the name and the port.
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
            // CDATA and plain <init> elements are both read as text, in document order.
            Assert.Equal(new[] { "AT&F", "ATE0" }, d.Inits);

            d.Inits.RemoveAt(0);
            ServerRMIDefs.ServerModemDevice back = new ServerRMIDefs.ServerModemDevice();
            back.FromXML(Xml(d.ToXMLString()));
            Assert.Equal((d.Port, d.Speed, "Modem-0"), (back.Port, back.Speed, back.Name));
            // Only the init strings left in the list are written out.
            Assert.Equal(new[] { "ATE0" }, back.Inits);

            // тип неизвестного устройства и устройство USB читаются базовым классом
            ServerRMIDefs.ServerDevice u = new ServerRMIDefs.ServerDevice();
            u.FromXML(Xml("<device type=\"4\" name=\"USB-0\"><state>Запущено</state></device>"));
            Assert.Equal(("USB", "Запущено"), (u.TextType, u.State));
            ServerRMIDefs.ServerDevice uback = new ServerRMIDefs.ServerDevice();
            uback.FromXML(Xml(u.ToXMLString()));
            Assert.Equal((4, "USB-0"), (uback.Type, uback.Name));
            // Empty defaults give type 0 and an empty name, and the output has a newline before
            // the closing tag.
            Assert.Equal("<device type=\"0\" name=\"\">\n</device>", new ServerRMIDefs.ServerDevice().ToXMLString());
        }

        [Fact]
        public void ErrorCodesOfTheServerHaveTheirTexts()
        {
            ServerRMIDefs r = new ServerRMIDefs();
            Assert.Equal("Отказано в доступе", r.ErrorToString(2));
            Assert.Equal("Устройство еще запущено", r.ErrorToString(6));
            // Any code without its own text falls back to the generic message.
            Assert.Equal("не известная ошибка", r.ErrorToString(9));
        }

        [Fact]
        public void UseConnectionCallbackReadsConnectionTypeAfterAcceptAndAnswersAccept()
        {
            ServerRMIDefs r = Rmi();
            // A handler is assigned here only so the delegate is not left null. This test does not
            // check notifications.
            r.OnNotification = n => { };
            object[] got = null;
            r.OnUseConnection = (m, c, s, v, b, n, t) => { got = new object[] { m, c, s, v, b, n, t }; return true; };

            // [ cookie, connection, serial, size, version, baseversion, new, accept (out), connectiontype ]
            byte[] rec = new byte[36];
            // The size 6 is the UTF-16 byte count of "12\0", and the text is put in library memory
            // the way the server would send it.
            uint[] f = { 7, 12, 501251, 6, Put(r, Encoding.Unicode.GetBytes("12\0")), 3, 1, 0, 2 };
            for (int i = 0; i < f.Length; i++) r.PutDWORD(ref rec, i * 4, f[i]);
            // Method number 13 goes to OnUseConnection. The record is passed by reference, so the
            // answer can be written into it.
            r._Invoke(0, 0, 13, ref rec[0], rec.Length);

            // The string arrives with its NUL, new=1 becomes true, and the connection type is
            // passed as an int.
            Assert.Equal(new object[] { 7u, 12u, 501251u, "12\0", 3u, true, 2 }, got);
            uint accept = 0;
            r.GetDWORD(ref rec, 28, ref accept);
            // Offset 28 is the seventh DWORD, the accept field. It is set to 1 because the
            // callback returned true.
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
            // The reserved field starts as 0xFFFFFFFF, so reading 0 afterwards shows that _Invoke
            // cleared it.
            r.PutDWORD(ref rec, 8, 0xFFFFFFFF);
            // Method number 18 goes to OnUsedConnectionLost with the connection from the second
            // DWORD.
            r._Invoke(0, 0, 18, ref rec[0], rec.Length);
            uint reserved = 1;
            r.GetDWORD(ref rec, 8, ref reserved);
            Assert.Equal((12u, 0u), (lost, reserved));

            // The text is built in code page 1251, so the test needs that encoding to be available
            // in the process.
            byte[] text = Encoding.GetEncoding(1251).GetBytes("<devicestate name=\"Модем\" state=\"Запущено\"/>\0");
            rec = new byte[8];
            r.PutDWORD(ref rec, 0, (uint)text.Length);
            r.PutDWORD(ref rec, 4, Put(r, text));
            // Method number 4 passes the notification text to OnNotification, decoded like
            // GetAString and with its NUL kept.
            r._Invoke(0, 0, 4, ref rec[0], rec.Length);
            Assert.Equal("<devicestate name=\"Модем\" state=\"Запущено\"/>\0", note);

            // нотификации не принимаются после AcceptNotification = false
            note = null;
            r.AcceptNotification = false;
            r._Invoke(0, 0, 4, ref rec[0], rec.Length);
            // The same record is sent again, so the only change is the flag, and the handler is
            // not called.
            Assert.Null(note);
        }
    }
}
