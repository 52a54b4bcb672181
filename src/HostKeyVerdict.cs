/*
 * Three outcomes for a host key check; Known is the zero default.
 */
namespace CortexManager
{
    public enum HostKeyVerdict
    {
        Known = 0,
        Unknown = 1,
        Changed = 2,
    }
}
