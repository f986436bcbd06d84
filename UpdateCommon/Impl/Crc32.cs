namespace UpdateCommon.Impl
{
    /// <summary>
    /// The table of the standard reflected CRC-32 (polynomial 0xEDB88320), one entry per byte
    /// value.
    /// </summary>
    public static class Crc32
    {
        public static readonly uint[] CrcTable = new uint[256];

        static Crc32()
        {
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                CrcTable[n] = c;
            }
        }
    }
}
