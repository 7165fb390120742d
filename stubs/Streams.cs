// Stand-in for Windows.Storage.Streams: a buffer of bytes, and a reader that reads them in order.
using System;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    // Not part of Windows.
    class ByteBuffer : IBuffer
    {
        public byte[] Bytes { get; set; }
        public uint Length => (uint)Bytes.Length;
    }

    public class DataReader : IDisposable
    {
        byte[] bytes;
        uint position;

        public uint UnconsumedBufferLength => (uint)bytes.Length - position;

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader { bytes = ((ByteBuffer)buffer).Bytes };
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += (uint)value.Length;
        }

        public void Dispose()
        {
        }
    }
}
