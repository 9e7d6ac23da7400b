/*
 * Keeps an install retry counter in the registry value HPSAInstallRetry under Local_SELRERIX,
 * stored as text and parsed back with int.Parse on each read.
 */
namespace VelriFen
{
    class HPSALightStatus
    {
        public int RetryCount
        {
            get
            {
                return int.Parse(RegistryHelper.GetValueAsString(RegPaths.Local_SELRERIX, "HPSAInstallRetry", false, "0"));
            }
            set
            {
                RegistryHelper.SetValue(RegPaths.Local_SELRERIX, "HPSAInstallRetry", value.ToString(), false);
            }
        }
    }
}
