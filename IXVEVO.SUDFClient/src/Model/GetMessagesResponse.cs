/*
 * Holds a message reply: a sequence number, the returned messages and any fault entries, each
 * bound to its DataMember name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.SUDFClient.Model
{
    public class GetMessagesResponse
    {
        [DataMember(Name = "Sequence")]
        public int Sequence { get; set; }

        [DataMember(Name = "Messages")]
        public List<SUDFMessage> Messages { get; set; }

        [DataMember(Name = "FaultItemList")]
        public List<FaultResponse> FaultItemList { get; set; }
    }
}
