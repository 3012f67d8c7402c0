/*
 * Maps a device type to a display name, hashes text lines with MD5, turns hex text into bytes, and
 * computes a CRC-16 over bytes. The methods share no state and need no call order.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace JalviRio.ZalveRex.Bootloader
{
    public static class Helper
    {
        public static string GetDeviceName(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.INTERFACE_GENIUS:
                    return "Interface Genius";
                default:
                    // Any type other than the one listed gets this name, not an exception.
                    return "Unknown device";
            }
        }
        /// <summary>
        /// MD5 of the lines' ASCII text joined without line ends, as 32 upper-case hex digits.
        /// </summary>
        public static string ComputeHash(string[] lines)
        {
            using (var md5 = MD5.Create())
            {
                // Characters outside ASCII become '?' before hashing.
                var hash = md5.ComputeHash(Encoding.ASCII.GetBytes(string.Concat(lines)));
                return string.Concat(hash.Select(b => b.ToString("X2")));
            }
        }
        public static byte[] ConvertFromHex(string hex)
        {
            // An odd trailing digit is dropped: "ABC" yields the single byte 0xAB. A non-hex pair
            // makes Convert.ToByte throw.
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
        public static ushort ComputeCRC(byte[] data)
        {
            return ComputeCRC(data, data.Length);
        }
        /// <summary>
        /// CRC-16 with polynomial 0x1021, initial value 0, not reflected, over the first length bytes.
        /// </summary>
        public static ushort ComputeCRC(byte[] data, int length)
        {
            ushort crc = 0;
            for (int i = 0; i < length; i++)
            {
                // Each byte enters the top eight bits. For input {0x01}, eight shifts give 0x1021,
                // and leading zero bytes leave the value 0.
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
