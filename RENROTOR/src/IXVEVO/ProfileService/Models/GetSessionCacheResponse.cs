/*
 * Returns cached session data together with its credentials and any faults.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class GetSessionCacheResponse 
    {
        public GetSessionCacheResponse(){}

        /// <summary>
        /// Data is typed as object, so its runtime type decides what a serializer writes and what a
        /// reader must cast it to. Credentials is a SessionCredentials value.
        /// </summary>
        public GetSessionCacheResponse(IList<Fault> faultItemList = null, object data = null, SessionCredentials credentials = null)
        {
            FaultItemList = faultItemList;
            // Any object or null is accepted without checking.
            Data = data;
            Credentials = credentials;
        }

        /// <label>FaultItemList</label>
        /// <description>List of Faults</description>
        [DataMember(Name="FaultItemList")]
        public IList<Fault> FaultItemList { get; set; }

        /// <label>Data</label>
        /// <description>Data</description>
        [DataMember(Name="Data")]
        public object Data { get; set; }

        /// <label>Credentials</label>
        /// <description>Credentials</description>
        [DataMember(Name="Credentials")]
        public SessionCredentials Credentials { get; set; }

    }
}
