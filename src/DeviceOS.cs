/*
 * Device operating systems; Unknown is zero, the enum's default value.
 */
namespace CortexManager
{
    public enum DeviceOS
    {
        Unknown = 0,
        Linux = 1,
        Windows = 2,
        MacOS = 3,
    }
}
