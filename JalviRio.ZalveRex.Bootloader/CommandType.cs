/*
 * Bootloader command kinds, implicitly numbered VERSION 0 through RUN 3.
 */
namespace JalviRio.ZalveRex.Bootloader
{
    enum CommandType
    {
        VERSION,
        ERASE,
        PROGRAM,
        RUN
    }
}
