// Stand-in for Unity.Collections: NativeArray over a managed array, and DataStreamWriter/DataStreamReader,
// value-type cursors over a byte buffer in little-endian order (a copied reader reads on independently).
using System;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }

    public struct NativeArray<T> where T : struct
    {
        private T[] items;

        public NativeArray(T[] array, Allocator allocator)
        {
            items = new T[array.Length];
            Array.Copy(array, items, array.Length);
        }

        public T[] ToArray() { return items == null ? new T[0] : (T[])items.Clone(); }

        internal T[] Items { get { return items; } }
    }

    public struct DataStreamWriter
    {
        private byte[] buffer;
        private int length;
        private bool failedWrites;

        public DataStreamWriter(int length, Allocator allocator)
        {
            buffer = new byte[length];
            this.length = 0;
            failedWrites = false;
        }

        public int Length { get { return length; } }
        public bool HasFailedWrites { get { return failedWrites; } }

        /// <summary>The bytes written so far.</summary>
        public NativeArray<byte> AsNativeArray()
        {
            byte[] written = new byte[length];
            if (length > 0) Array.Copy(buffer, written, length);
            return new NativeArray<byte>(written, Allocator.Temp);
        }

        private bool Write(ulong value, int size)
        {
            if (failedWrites || buffer == null || length + size > buffer.Length)
            {
                failedWrites = true;
                return false;
            }
            for (int i = 0; i < size; i++) buffer[length + i] = (byte)(value >> (8 * i));
            length += size;
            return true;
        }

        public bool WriteByte(byte value) { return Write(value, 1); }
        public bool WriteShort(short value) { return Write((ushort)value, 2); }
        public bool WriteUShort(ushort value) { return Write(value, 2); }
        public bool WriteInt(int value) { return Write((uint)value, 4); }
        public bool WriteUInt(uint value) { return Write(value, 4); }
        public bool WriteLong(long value) { return Write((ulong)value, 8); }
        public bool WriteFloat(float value) { return Write(BitConverter.SingleToUInt32Bits(value), 4); }
    }

    public struct DataStreamReader
    {
        private byte[] buffer;
        private int read;
        /// <summary>
        /// Unity exposes this flag as HasFailedReads; this stub has no public getter for it.
        /// </summary>
        private bool failedReads;

        public DataStreamReader(NativeArray<byte> data)
        {
            buffer = data.Items ?? new byte[0];
            read = 0;
            failedReads = false;
        }

        public bool IsCreated { get { return buffer != null; } }
        public int Length { get { return buffer == null ? 0 : buffer.Length; } }
        public int GetBytesRead() { return read; }

        private ulong Read(int size)
        {
            if (failedReads || buffer == null || read + size > buffer.Length)
            {
                failedReads = true;
                return 0;
            }
            ulong value = 0;
            for (int i = 0; i < size; i++) value |= (ulong)buffer[read + i] << (8 * i);
            read += size;
            return value;
        }

        public byte ReadByte() { return (byte)Read(1); }
        public short ReadShort() { return (short)Read(2); }
        public ushort ReadUShort() { return (ushort)Read(2); }
        public int ReadInt() { return (int)Read(4); }
        public uint ReadUInt() { return (uint)Read(4); }
        public long ReadLong() { return (long)Read(8); }
        public float ReadFloat() { return BitConverter.UInt32BitsToSingle((uint)Read(4)); }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>Unity's unsafe collection utilities; the files import the namespace and call none of them.</summary>
    internal static class UnsafeUtility { }
}
