/*
 * Returns a customer profile together with credentials and a list of faults, each member optional.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class GetProfileResponse 
    {
        public GetProfileResponse(){}

        /// <summary>
        /// Credentials is an AccessCredentials value and CustomerProfileObject a CustomerProfile.
        /// Because Password and UserName carry DataMember attributes, they are serialized along
        /// with the rest of the profile.
        /// </summary>
        public GetProfileResponse(AccessCredentials credentials = null, CustomerProfile customerProfileObject = null, IList<Fault> faultItemList = null)
        {
            Credentials = credentials;
            CustomerProfileObject = customerProfileObject;
            // A null fault list and a null profile can occur together; nothing here requires that
            // either one is set.
            FaultItemList = faultItemList;
        }

        /// <label>Credentials</label>
        /// <description>Credentials</description>
        [DataMember(Name="Credentials")]
        public AccessCredentials Credentials { get; set; }

        /// <label>CustomerProfileObject</label>
        /// <description>CustomerProfileObject</description>
        [DataMember(Name="CustomerProfileObject")]
        public CustomerProfile CustomerProfileObject { get; set; }

        /// <label>FaultItemList</label>
        /// <description>FaultItemList	  List of Faults Interchange</description>
        [DataMember(Name="FaultItemList")]
        public IList<Fault> FaultItemList { get; set; }

    }
}
