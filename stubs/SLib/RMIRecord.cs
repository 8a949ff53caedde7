// Заменитель нативной клиентской библиотеки cslib и сервера мониторинга (stubs/SLib):
// описание метода RMI (IRMIMethod) и доступ к записи параметров по этому описанию.

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ActivityMonitor01;

namespace SLibDLLLib
{
    // метод интерфейса RMI: параметры в порядке добавления
    internal class RMIMethod : IRMIMethod
    {
        internal class Param
        {
            public int Type;        // RMITYPES для скаляра
            public int SizeIdx = -1; // для вектора: номер параметра с его длиной
            public bool In, Out;
            public int Offset;

            // размер в записи: вектор - 32-битный указатель, скаляр - по типу
            public int Width { get { return SizeIdx >= 0 ? 4 : Type == (int)RMITYPES.RMI_PARAMTYPE_BYTE ? 1 : Type == (int)RMITYPES.RMI_PARAMTYPE_WORD ? 2 : Type == (int)RMITYPES.RMI_PARAMTYPE_DWORD ? 4 : 8; } }
        }

        public string Name;
        public int Index;
        public List<Param> Params = new List<Param>();
        public int Size;

        public RMIMethod(string Name, int Index)
        {
            this.Name = Name;
            this.Index = Index;
        }

        void Add(Param P, out int Result)
        {
            P.Offset = Size;
            Size += P.Width;
            Params.Add(P);
            Result = Params.Count - 1;
        }

        public void _AddScalarParam(int Type, int In, int Out, out int Result)
        {
            Add(new Param { Type = Type, In = In != 0, Out = Out != 0 }, out Result);
        }

        public void _AddVectorParam(int SizeIdx, int In, int Out, out int Result)
        {
            Add(new Param { SizeIdx = SizeIdx, In = In != 0, Out = Out != 0 }, out Result);
        }
    }

    // запись параметров вызова: скаляры на своих смещениях, вектор - 32-битный указатель
    internal class RMIRecord
    {
        public RMIMethod Method;
        public byte[] Data;
        // память векторов, выделенная для ответа (освобождается владельцем записи)
        public List<uint> Allocated = new List<uint>();

        public RMIRecord(RMIMethod Method, byte[] Data)
        {
            if (Data.Length < Method.Size)
                throw new ArgumentException("Запись " + Method.Name + " короче описания метода");
            this.Method = Method;
            this.Data = Data;
        }

        int Offs(int Idx) { return Method.Params[Idx].Offset; }

        public ulong Scalar(int Idx)
        {
            switch (Method.Params[Idx].Type)
            {
                case (int)RMITYPES.RMI_PARAMTYPE_BYTE: return Data[Offs(Idx)];
                case (int)RMITYPES.RMI_PARAMTYPE_WORD: return BitConverter.ToUInt16(Data, Offs(Idx));
                case (int)RMITYPES.RMI_PARAMTYPE_DWORD: return BitConverter.ToUInt32(Data, Offs(Idx));
                default: return BitConverter.ToUInt64(Data, Offs(Idx));
            }
        }

        public uint DW(int Idx) { return (uint)Scalar(Idx); }

        public void Set(int Idx, ulong Value)
        {
            Array.Copy(BitConverter.GetBytes(Value), 0, Data, Offs(Idx), Method.Params[Idx].Width);
        }

        public byte[] Vector(int Idx)
        {
            uint size = DW(Method.Params[Idx].SizeIdx);
            uint ptr = BitConverter.ToUInt32(Data, Offs(Idx));
            byte[] v = new byte[size];
            if (size > 0) Marshal.Copy(SlibMemory.Address(ptr), v, 0, (int)size);
            return v;
        }

        public List<uint> InVectors()
        {
            List<uint> l = new List<uint>();
            for (int i = 0; i < Method.Params.Count; i++)
                if (Method.Params[i].SizeIdx >= 0 && Method.Params[i].In)
                    l.Add(BitConverter.ToUInt32(Data, Offs(i)));
            return l;
        }

        // строка UTF-16 с завершающим нулем (PutString клиента)
        public string Str(int Idx)
        {
            return Encoding.Unicode.GetString(Vector(Idx)).TrimEnd('\0');
        }

        public void SetVector(int Idx, byte[] V)
        {
            uint ptr = SlibMemory.Alloc((uint)V.Length);
            Allocated.Add(ptr);
            if (V.Length > 0) Marshal.Copy(V, 0, SlibMemory.Address(ptr), V.Length);
            Set(Method.Params[Idx].SizeIdx, (uint)V.Length);
            Set(Idx, ptr);
        }

        // строки отдаются с завершающим нулем: UTF-16 (GetString клиента) или cp1251 (GetAString;
        // поставщик кодировок регистрирует ServerRMIDefs, через который работают все клиенты)
        public void SetStr(int Idx, string S) { SetVector(Idx, Encoding.Unicode.GetBytes(S + "\0")); }
        public void SetAStr(int Idx, string S) { SetVector(Idx, Encoding.GetEncoding(1251).GetBytes(S + "\0")); }
    }

    // память записей: 32-битные адреса, как у нативной библиотеки
    public static class SlibMemory
    {
        static readonly Dictionary<uint, IntPtr> Blocks = new Dictionary<uint, IntPtr>();
        static readonly Dictionary<uint, ulong> Lengths = new Dictionary<uint, ulong>();

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr mmap(IntPtr Addr, UIntPtr Length, int Prot, int Flags, int Fd, IntPtr Offset);
        [DllImport("libc")]
        static extern int munmap(IntPtr Addr, UIntPtr Length);

        public static IntPtr Address(uint Chunk)
        {
            return IntPtr.Size == 4 ? new IntPtr(unchecked((int)Chunk)) : new IntPtr((long)Chunk);
        }

        public static uint Alloc(uint Size)
        {
            ulong len = Math.Max(Size, 1u);
            IntPtr p;
            if (IntPtr.Size == 4)
                p = Marshal.AllocHGlobal((int)len);
            else if (OperatingSystem.IsLinux())
            {
                // 64-битный процесс (тесты): MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, чтобы адрес уместился в 32 бита
                p = mmap(IntPtr.Zero, (UIntPtr)len, 3, 0x02 | 0x20 | 0x40, -1, IntPtr.Zero);
                if (p == new IntPtr(-1)) throw new OutOfMemoryException("mmap: " + Marshal.GetLastWin32Error());
            }
            else
                throw new PlatformNotSupportedException("Записи RMI передают 32-битные указатели: нужен 32-битный процесс (x86)");
            lock (Blocks)
            {
                Blocks[(uint)p] = p;
                Lengths[(uint)p] = len;
            }
            return (uint)p;
        }

        public static void Free(uint Chunk)
        {
            IntPtr p;
            ulong len;
            lock (Blocks)
            {
                if (!Blocks.TryGetValue(Chunk, out p)) return;
                len = Lengths[Chunk];
                Blocks.Remove(Chunk);
                Lengths.Remove(Chunk);
            }
            if (IntPtr.Size == 4) Marshal.FreeHGlobal(p);
            else munmap(p, (UIntPtr)len);
        }

        public static void Set(uint Chunk, byte[] Data, uint Offset)
        {
            lock (Blocks)
            {
                if (!Blocks.ContainsKey(Chunk) || Offset + (ulong)Data.Length > Lengths[Chunk])
                    throw new ArgumentOutOfRangeException("Chunk", "Запись вне выделенного блока");
            }
            Marshal.Copy(Data, 0, Address(Chunk + Offset), Data.Length);
        }
    }
}
