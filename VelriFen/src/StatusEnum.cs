namespace VelriFen
{
    /// <summary>
    /// The status a window sets while it works; its result replaces it (Report.PostIISLog).
    /// </summary>
    enum StatusEnum
    {
        Install = 1
    }
}
