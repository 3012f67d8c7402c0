/*
 * Device kinds; UNKNOWN is zero, the enum's default value.
 */
namespace JalviRio.ZalveRex.Bootloader
{
    public enum DeviceType
    {
        UNKNOWN = 0,
        INTERFACE_GENIUS = 1
    }
}
