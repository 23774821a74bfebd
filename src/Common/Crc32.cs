using System.Collections.Generic;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// The 32-bit check value of format 2 properties files.
    /// </summary>
    public static class Crc32
    {
        /// <summary>
        /// CRC-32 (IEEE 802.3: reflected polynomial 0xEDB88320, initial and final xor 0xFFFFFFFF)
        /// over count bytes from offset. "123456789" gives 0xCBF43926.
        /// </summary>
        public static uint ComputeCRC(List<byte> data, int offset, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = ((crc & 1) != 0) ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
