/*
 * Describes one message item as received from the service, each property bound to the wire name in
 * its DataMember attribute; SUDFMessageDownloadResource copies these fields one by one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.SUDFClient.Model
{
    public class SUDFMessage
    {
        [DataMember(Name = "Guid")]
        public string Guid { get; set; }

        /// <summary>
        /// Version is an integer here, whereas SUDFUpdate carries it as a string.
        /// </summary>
        [DataMember(Name = "Version")]
        public int Version { get; set; }

        [DataMember(Name = "DetectExe")]
        public string DetectExe { get; set; }

        [DataMember(Name = "DetectParam")]
        public string DetectParam { get; set; }

        [DataMember(Name = "Title")]
        public string Title { get; set; }

        [DataMember(Name = "Desc")]
        public string Desc { get; set; }

        [DataMember(Name = "Severity")]
        public int Severity { get; set; }

        [DataMember(Name = "HtmlFile")]
        public string HtmlFile { get; set; }

        [DataMember(Name = "SolFlag")]
        public int SolFlag { get; set; }

        [DataMember(Name = "UseCaseGroup")]
        public string UseCaseGroup { get; set; }

        [DataMember(Name = "Categories")]
        public List<string> Categories { get; set; }

        /// <summary>
        /// Its wire name starts in lower case, unlike the others, so renaming the property must
        /// keep the attribute's exact casing.
        /// </summary>
        [DataMember(Name = "searchTagGroup")]
        public string SearchTagGroup { get; set; }
    }
}
