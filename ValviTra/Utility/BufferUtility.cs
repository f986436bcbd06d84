/*
 * Converts between Windows runtime buffers and .NET values using DataReader and DataWriter. Each
 * read method uses a fresh reader that starts at the beginning of the buffer.
 */
using System;
using System.Text;
using Windows.Storage.Streams;

namespace ValviTra.Utility
{
    public class BufferUtility
    {
        public static string ReadString(IBuffer b)
        {
            var r = DataReader.FromBuffer(b);
            // The reader's default encoding is UTF-8, so b.Length code units cover the whole
            // buffer when it holds UTF-8 text.
            return r.ReadString(b.Length);
        }

        public static byte[] ReadBytes(IBuffer b)
        {
            var r = DataReader.FromBuffer(b);
            var bytes = new byte[b.Length];
            r.ReadBytes(bytes);
            return bytes;
        }

        public static int ReadInt32(IBuffer b)
        {
            var r = DataReader.FromBuffer(b);
            // DataReader defaults to big-endian byte order, so the bytes 00 00 00 01 read as 1; a
            // buffer shorter than four bytes throws.
            return r.ReadInt32();
        }

        public static IBuffer GetBuffer(string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            DataWriter writer = new DataWriter();
            writer.WriteBytes(bytes);
            return writer.DetachBuffer();
        }

        public static ushort[] ReadUInt16Array(IBuffer b)
        {
            var buffer = ReadBytes(b);
            // Integer division drops an odd trailing byte, so a 5-byte buffer yields two values.
            // BitConverter uses the machine's byte order, unlike the big-endian default used by
            // ReadInt32.
            var ushortBuffer = new ushort[b.Length / sizeof(ushort)];
            for (var i = 0; i < ushortBuffer.Length; i++)
            {
                ushortBuffer[i] = BitConverter.ToUInt16(buffer, i * sizeof(ushort));
            }
            return ushortBuffer;
        }

        public static byte ReadByte(IBuffer b)
        {
            var r = DataReader.FromBuffer(b);
            return r.ReadByte();
        }

        /// <summary>
        /// Produces a separate buffer holding the same bytes, so writing to one does not affect the
        /// other.
        /// </summary>
        public static IBuffer CopyBuffer(IBuffer b)
        {
            var bytes = ReadBytes(b);
            using (var writer = new DataWriter())
            {
                writer.WriteBytes(bytes);
                return writer.DetachBuffer();
            }
        }

        public static IBuffer GetBuffer(byte v)
        {
            using (var writer = new DataWriter())
            {
                writer.WriteByte(v);
                return writer.DetachBuffer();
            }
        }
    }
}
