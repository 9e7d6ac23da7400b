/*
 * Holds an update reply: a sequence number, the returned updates and any fault entries, each bound
 * to its DataMember name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.SUDFClient.Model
{
    public class GetUpdatesBySysIdResponse
    {
        [DataMember(Name = "Sequence")]
        public int Sequence { get; set; }

        [DataMember(Name = "Updates")]
        public List<SUDFUpdate> Updates { get; set; }

        [DataMember(Name = "FaultItemList")]
        public List<FaultResponse> FaultItemList { get; set; }
    }
}
