using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    /// <summary>
    /// The signed-in customer of a web session, as the session cache returns it.
    /// </summary>
    public class SessionCredentials 
    {
        [DataMember(Name="CustomerId")]
        public string CustomerId { get; set; }

        [DataMember(Name="SessionToken")]
        public string SessionToken { get; set; }

        [DataMember(Name="CallerId")]
        public string CallerId { get; set; }
    }
}
