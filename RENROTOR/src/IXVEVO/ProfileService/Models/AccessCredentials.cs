using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    /// <summary>
    /// The credentials the support app presents to the profile service.
    /// </summary>
    public class AccessCredentials : SessionCredentials
    {
        [DataMember(Name="Platform")]
        public string Platform { get; set; }

        [DataMember(Name="AppVersion")]
        public string AppVersion { get; set; }
    }
}
