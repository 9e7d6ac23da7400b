using VelriFen.FenraNix;

namespace VelriFen
{
    /// <summary>
    /// Fixes the updater applies to the install before it looks for updates.
    /// </summary>
    static class HPSFFix
    {
        /// <summary>
        /// Moves the stored update server when the server's throttle list says so.
        /// </summary>
        internal static void ChangeServerNameIfNeeded()
        {
            new ThrottleConfig().ChangeServerNameIfNeeded();
        }

        /// <summary>
        /// The support app's object metrics patch: the base result of a framework update. No
        /// metrics patch is known for the installs this updater serves, so nothing is applied.
        /// </summary>
        internal static StatusCodeEnum HPSAObjectMetricsPatch()
        {
            return StatusCodeEnum.NoUpdates;
        }
    }
}
