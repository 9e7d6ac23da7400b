using IXVEVO.ProfileService.Models;

namespace IXVEVO.SupportFramework.CarePackLogic.Globals
{
    /// <summary>
    /// The body of a profile service request that needs only the caller's credentials.
    /// </summary>
    public class AccessLocaleRequest
    {
        public AccessCredentials Credentials { get; set; }
    }
}
