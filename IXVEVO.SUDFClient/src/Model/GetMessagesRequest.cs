/*
 * Carries the four string values of a message request, each serialized under the name in its
 * DataMember attribute.
 */
using System.Runtime.Serialization;

namespace IXVEVO.SUDFClient.Model
{
    public class GetMessagesRequest
    {
        [DataMember(Name = "UseCase")]
        public string UseCase { get; set; }

        [DataMember(Name = "PL")]
        public string PL { get; set; }

        [DataMember(Name = "Language")]
        public string Language { get; set; }

        [DataMember(Name = "CountryCd")]
        public string CountryCd { get; set; }
    }
}
