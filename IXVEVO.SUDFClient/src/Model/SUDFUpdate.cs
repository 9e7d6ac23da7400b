/*
 * Describes one update item as received from the service, each property bound to the wire name in
 * its DataMember attribute. Most values are strings; only Severity and AutoInstall are integers,
 * and Devices, DetailFiles and ReturnCodes are string lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.SUDFClient.Model
{
    public class SUDFUpdate
    {
        [DataMember(Name = "Guid")]
        public string Guid { get; set; }

        [DataMember(Name = "Code")]
        public string Code { get; set; }

        [DataMember(Name = "Title")]
        public string Title { get; set; }

        [DataMember(Name = "Desc")]
        public string Desc { get; set; }


        [DataMember(Name = "Severity")]
        public int Severity { get; set; }

        [DataMember(Name = "Location")]
        public string Location { get; set; }

        [DataMember(Name = "LocationUI")]
        public string LocationUI { get; set; }

        [DataMember(Name = "Type")]
        public string Type { get; set; }

        [DataMember(Name = "Category")]
        public string Category { get; set; }

        /// <summary>
        /// A string here, unlike the integer Version of SUDFMessage, so the two cannot be compared
        /// directly.
        /// </summary>
        [DataMember(Name = "Version")]
        public string Version { get; set; }

        [DataMember(Name = "Devices")]
        public List<string> Devices { get; set; }

        [DataMember(Name = "DetailFiles")]
        public List<string> DetailFiles { get; set; }

        [DataMember(Name = "ReturnCodes")]
        public List<string> ReturnCodes { get; set; }

        [DataMember(Name = "SilentInstall")]
        public string SilentInstall { get; set; }

        [DataMember(Name = "AutoInstall")]
        public int AutoInstall { get; set; }

        [DataMember(Name = "StorePackages")]
        public string StorePackages { get; set; }

    }
}
