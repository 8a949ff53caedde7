/*
 * Tests how ServerRMIDefs packs the journal settings and the connection-time settings into RMI
 * records, using a fake server in place of the real one. The fake server implements IRMIProto and
 * reads each record as DWORDs. On a Set call it stores the fields, and on the matching Get call it
 * writes them back into the record. Rmi links ServerRMIDefs and the fake server to one CSLIB01, so
 * memory the server allocates can be read by ServerRMIDefs. Setting Deny makes every call throw,
 * which lets the tests check how errors reach the caller.
 */
using System;
using System.Runtime.InteropServices;
using ActivityMonitor01;
using SLibDLLLib;
using Xunit;

namespace Tests
{
    // Записи ServerRMIDefs, на которых стоят задания JaldeZa: параметры журнала сервера (вкладка "Журнал"),
    // время соединения и шаги задач (вкладка "Время соединения"). Сервер здесь - запись вызовов в тесте.
    public class JaldeZaTests
    {
        // сервер RMI: хранит журнал и дозвон, отвечает на Get* тем, что получил в Set*
        class Server : IRMIProto
        {
            /// <summary>
            /// Assigned by Rmi, so GetSysLog allocates its reply in the same library that
            /// ServerRMIDefs uses to read it.
            /// </summary>
            public ICSLIB01 SLib;
            public byte[] Log = new byte[0];
            public uint[] Redial = new uint[5];
            public uint[] Steps = new uint[2];
            public bool Deny;

            public void _Call(string Name, ref byte Data, int Size)
            {
                // Every call fails while Deny is set, which lets a test see the error code that
                // ServerRMIDefs returns.
                if (Deny)
                    throw new UnauthorizedAccessException();
                // The span covers the caller's record in place, so anything written to it is what
                // ServerRMIDefs reads after the call. Through the DWORD view, field i sits at byte
                // offset 4 * i.
                Span<byte> rec = MemoryMarshal.CreateSpan(ref Data, Size);
                Span<uint> dw = MemoryMarshal.Cast<byte, uint>(rec);
                switch (Name)
                {
                    case "SetSysLog":
                        Log = new byte[dw[0]];
                        // The second DWORD is read as a 32-bit address and the first as the byte
                        // count to copy from it.
                        Marshal.Copy(new IntPtr(dw[1]), Log, 0, Log.Length);
                        break;
                    case "GetSysLog":
                        uint p;
                        // The reply is put in library memory and returned as a size/pointer pair,
                        // the same layout that SetSysLog receives.
                        SLib._AllocMemory((uint)Log.Length, out p);
                        SLib._SetMemory(p, ref Log[0], 0, (uint)Log.Length);
                        dw[0] = (uint)Log.Length;
                        dw[1] = p;
                        break;
                    case "SetRedial": dw.Slice(0, 5).CopyTo(Redial); break;
                    // The whole array is copied, so the record must hold at least five DWORDs.
                    // GetTaskSteps needs at least two in the same way.
                    case "GetRedial": Redial.CopyTo(dw); break;
                    case "SetTaskSteps": dw.Slice(0, 2).CopyTo(Steps); break;
                    case "GetTaskSteps": Steps.CopyTo(dw); break;
                }
            }

            public void _GetHandle(out uint Handle) { Handle = 1; }
            public void _getProto(out IMSRVProto Proto) { Proto = null; }
        }

        static ServerRMIDefs Rmi(Server S)
        {
            // The fake server and ServerRMIDefs share one library instance.
            ServerRMIDefs r = new ServerRMIDefs { SLib = new CSLIB01(), ServerRMI = S };
            S.SLib = r.SLib;
            return r;
        }

        [Fact]
        public void SysLogFlagsGoAsSixBytesPerObjectAndComeBackInOrder()
        {
            Server s = new Server();
            ServerRMIDefs r = Rmi(s);
            // "Применить" на вкладке "Журнал": серверные, соединений (трижды), базы данных (дважды)
            Assert.Equal(0, r.SetSysLog("en", "en", "cw", "cw", "cw", "s", "s"));
            // Seven flag strings at six bytes each give 42 bytes.
            Assert.Equal(42, s.Log.Length);
            // Bytes 6..12 are the second object. Both it and the first were sent as "en".
            Assert.Equal(new byte[] { 1, 1, 0, 0, 0, 0 }, s.Log[6..12]);
            // Bytes 24..30 are the fifth object, which was sent as "cw".
            Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 1 }, s.Log[24..30]);
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0 }, s.Log[36..42]);

            string a = "", b = "", c = "", d = "", e = "", f = "", g = "";
            Assert.Equal(0, r.GetSysLog(ref a, ref b, ref c, ref d, ref e, ref f, ref g));
            // The letters come back in a fixed order ("ne", "wc"), not in the order they were
            // sent.
            Assert.Equal(new[] { "ne", "ne", "wc", "wc", "wc", "s", "s" }, new[] { a, b, c, d, e, f, g });

            s.Deny = true;
            // The exception from the denied call comes back as -2 rather than being thrown.
            Assert.Equal(-2, r.SetSysLog("", "", "", "", "", "", ""));
        }

        [Fact]
        public void RedialAndTaskStepsKeepTheirOrder()
        {
            Server s = new Server();
            ServerRMIDefs r = Rmi(s);
            // вкладка "Время соединения": режим, час, минута, длительность, интервал; проверки серийного номера и даты
            Assert.Equal(0, r.SetRedial(1, 23, 45, 30, 0));
            Assert.Equal(0, r.SetTaskSteps(1, 0));
            // interval and datetime start at 9, so the final check proves the Get calls wrote the
            // zeros.
            uint type = 0, hour = 0, min = 0, duration = 0, interval = 9, serial = 0, datetime = 9;
            Assert.Equal(0, r.GetRedial(ref type, ref hour, ref min, ref duration, ref interval));
            Assert.Equal(0, r.GetTaskSteps(ref serial, ref datetime));
            Assert.Equal((1u, 23u, 45u, 30u, 0u, 1u, 0u), (type, hour, min, duration, interval, serial, datetime));
        }
    }
}
