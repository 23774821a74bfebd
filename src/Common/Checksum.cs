using System.Collections.Generic;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// The 16-bit check values of format 0 and 1 properties files and of Encore packets.
    /// </summary>
    public static class Checksum
    {
        /// <summary>
        /// CRC-16/CCITT-FALSE (polynomial 0x1021, initial 0xFFFF, no reflection, no final xor)
        /// over count bytes from offset. "123456789" gives 0x29B1.
        /// </summary>
        public static ushort ComputeCRC(List<byte> data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = ((crc & 0x8000) != 0) ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// The block check character: the exclusive-or of the first count bytes.
        /// </summary>
        public static byte CalculateBCC(byte[] data, int count)
        {
            byte bcc = 0;
            for (int i = 0; i < count; i++)
            {
                bcc ^= data[i];
            }
            return bcc;
        }
    }
}
