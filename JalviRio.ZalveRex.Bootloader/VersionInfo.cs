/*
 * Major and minor version numbers, settable, defaulting to zero.
 */
namespace JalviRio.ZalveRex.Bootloader
{
    public class VersionInfo
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
    }
}
