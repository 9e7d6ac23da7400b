using System;

namespace VelriFen
{
    /// <summary>
    /// The kinds of update a run needed and applied; reported as a short.
    /// </summary>
    [Flags]
    public enum UpdateType : short
    {
        None = 0,
        SelfUpdate = 1,
        SSFComponent = 2,
        Resources = 4,
        HPSFConfig = 8,
        Translations = 16,
        Solutions = 32,
        Warranty = 64,
        Upgrade = 128,
        Net45Install = 256,
        HPSALight = 512
    }
}
