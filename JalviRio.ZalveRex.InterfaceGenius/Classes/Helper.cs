/*
 * Static conversion helpers: one packs three bytes into a sign-extended 24-bit integer, one maps
 * virtual port types to display names, and two convert IPv4 addresses to and from a zero-padded
 * dotted form.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace JalviRio.ZalveRex.InterfaceGenius.Classes
{
    public class Helper
    {
        /// <summary>
        /// Treats b1 as the high byte of a two's-complement 24-bit value; for example 0xFF, 0xFF,
        /// 0xFE fills the top byte with ones and returns -2.
        /// </summary>
        internal static int Bytes2Int(byte b1, byte b2, byte b3)
        {		//sign extension
            int x = 0;
            // sign extension
            if ((b1 & 0x80) > 0) x |= 0xff << 24;
            x |= (b1 << 16);
            x |= (b2 << 8);
            x |= b3;
            return x;
        }
        internal static String GetVirtualPortName(VirtualPortType type)
        {
            switch (type)
            {
                case VirtualPortType.CAT1:
                    return "Radio 1";
                case VirtualPortType.CAT2:
                    return "Radio 2";
                case VirtualPortType.OTRSP:
                    return "OTRSP Port";
                case VirtualPortType.WinKey:
                    return "WinKey Port";
                default:
                    // Any value outside the four listed cases yields null.
                    return null;
            }
        }
        public static IPAddress ParseAddress(string address)
        {
            return IPAddress.Parse(Regex.Replace(address, "0*([0-9]+)", "${1}"));
        }
        public static string FormatAddress(IPAddress address)
        {
            return string.Format("{0:D3}.{1:D3}.{2:D3}.{3:D3}",
                address.GetAddressBytes()[0],
                address.GetAddressBytes()[1],
                address.GetAddressBytes()[2],
                address.GetAddressBytes()[3]);
        }
    }
}
