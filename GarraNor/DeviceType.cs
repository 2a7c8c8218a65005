namespace GarraNor
{
    /// <summary>
    /// The kind of device an account was added on, as the sign-on service numbers it
    /// (sIdDeviceType): the desktop program registers its accounts with 1, iOS is 3.
    /// </summary>
    public enum DeviceType
    {
        Web = 0,
        DeskTop = 1,
        Android = 2,
        IOS = 3
    }
}
