namespace JalviRio.ZalveRex.InterfaceGenius.Classes
{
    /// <summary>
    /// A virtual serial port; the value is the channel character of its frames to the box.
    /// </summary>
    internal enum VirtualPortType
    {
        WinKey = '2',
        CAT1 = '3',
        OTRSP = '4',
        CAT2 = '5'
    }
}
