/*
 * Lists machine install modes, with Unknown as the default zero value.
 */
namespace NORRELIX.Shared
{
    internal enum MachineInstallMode
    {
        Unknown,
        Server,
        Till,
        Mixed
    }
}
