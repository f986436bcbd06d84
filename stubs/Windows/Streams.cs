// Stand-in for Windows.Storage.Streams and System.Runtime.InteropServices.WindowsRuntime:
// byte buffers with the reader's defaults (UTF-8, big-endian) that the Windows Runtime has.
using System;
using System.IO;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class Buffer : IBuffer
    {
        internal Buffer(byte[] bytes) { Bytes = bytes; }

        internal byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }

    public class DataReader
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes) { _bytes = bytes; }

        /// <summary>
        /// Only buffers made by AsBuffer or DetachBuffer in this stub can be read; any other
        /// IBuffer fails the cast, while the Windows reader accepts any IBuffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((Buffer)buffer).Bytes);

        private byte[] Take(int count)
        {
            if (_position + count > _bytes.Length)
                throw new IndexOutOfRangeException("The operation attempted to access data outside the valid range");
            var taken = new byte[count];
            Array.Copy(_bytes, _position, taken, 0, count);
            _position += count;
            return taken;
        }

        public string ReadString(uint codeUnitCount) => Encoding.UTF8.GetString(Take((int)codeUnitCount));

        public void ReadBytes(byte[] value) => Array.Copy(Take(value.Length), value, value.Length);

        public byte ReadByte() => Take(1)[0];

        public int ReadInt32()
        {
            var b = Take(4);
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }
    }

    public class DataWriter : IDisposable
    {
        private readonly MemoryStream _stream = new MemoryStream();

        public void WriteBytes(byte[] value) => _stream.Write(value, 0, value.Length);

        public void WriteByte(byte value) => _stream.WriteByte(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(_stream.ToArray());
            _stream.SetLength(0);
            return buffer;
        }

        public void Dispose() => _stream.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source);

        public static byte[] ToArray(this IBuffer source) => (byte[])((global::Windows.Storage.Streams.Buffer)source).Bytes.Clone();
    }
}
