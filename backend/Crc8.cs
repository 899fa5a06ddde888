/*
 * Computes a 16-bit CRC over the first length bytes, most significant bit first; length must not
 * exceed data.Length or indexing throws.
 */
namespace ShopSpot_FirmwareUpdater_Backend
{
    public class Crc8
    {
        /// <summary>
        /// CRC-16/CCITT-FALSE: polynomial 0x1021, start 0xFFFF, no reflection, no final XOR.
        /// </summary>
        public static int CRC_16(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                // Each byte enters the register's high half, and the 0xFFFF mask drops bits
                // shifted past bit 15.
                crc ^= data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        crc = ((crc << 1) ^ 0x1021) & 0xFFFF;
                    }
                    else
                    {
                        crc = (crc << 1) & 0xFFFF;
                    }
                }
            }
            return crc;
        }
    }
}
