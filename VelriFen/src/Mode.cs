namespace VelriFen
{
    /// <summary>
    /// The command an ExecuteCommand runs: /t task, /f framework, /r resources, /u updates, /l setup.
    /// </summary>
    enum Mode
    {
        t,
        f,
        r,
        u,
        l
    }
}
