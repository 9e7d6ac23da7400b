namespace VelriFen
{
    /// <summary>
    /// The support app's automatic install level (SharedCommon.AutoInstall): None installs
    /// nothing by itself, 1 installs updates, Enforced installs updates and upgrades.
    /// </summary>
    public enum InstallType
    {
        None = 0,
        Enforced = 2
    }
}
