/*
 * Holds an update lookup request as six settable string properties, each tagged with a DataMember
 * name equal to its property name.
 */
using System.Runtime.Serialization;

namespace IXVEVO.SUDFClient.Model
{
    /// <summary>
    /// Request body for the update lookup by system ID.
    /// </summary>
    public class GetUpdatesBySysIdRequest
    {
        [DataMember(Name = "UseCase")]
        public string UseCase { get; set; }

        [DataMember(Name = "SysId")]
        public string SysId { get; set; }

        [DataMember(Name = "Country")]
        public string Country { get; set; }

        [DataMember(Name = "Language")]
        public string Language { get; set; }

        [DataMember(Name = "OS")]
        public string OS { get; set; }

        /// <summary>
        /// Auto is kept as text, so its value is passed on as set.
        /// </summary>
        [DataMember(Name = "Auto")]
        public string Auto { get; set; }
    }
}
