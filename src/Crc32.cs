namespace MelreTix
{
    /// <summary>
    /// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320), the checksum the
    /// update server lists for each file. Start from uint.MaxValue, feed blocks
    /// through Update, then Format the result.
    /// </summary>
    internal static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320u : value >> 1;
                }
                table[i] = value;
            }
            return table;
        }

        /// <summary>Feeds the first count bytes of buffer; returns the running value.</summary>
        public static uint Update(uint crc, byte[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        /// <summary>Final inversion, as 8 lowercase hex digits (the manifest's form).</summary>
        public static string Format(uint crc)
        {
            return (crc ^ uint.MaxValue).ToString("x8");
        }
    }
}
