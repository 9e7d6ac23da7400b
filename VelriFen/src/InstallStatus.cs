/*
 * Outcome of an updater's Install call, later mapped to status codes.
 */
namespace VelriFen
{
    public enum InstallStatus
    {
        Pass,
        Fail,
        Reboot,
        Timeout,
        NoInstall,
        ExtractFailuare
    }
}
