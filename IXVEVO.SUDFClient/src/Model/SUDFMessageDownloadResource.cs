/*
 * Extends a message item with a download status and adds a constructor that builds one from an
 * existing message.
 */
using System;
using System.Runtime.Serialization;

using IXVEVO.SUDFClient.Common;

namespace IXVEVO.SUDFClient.Model
{
    public class SUDFMessageDownloadResource: SUDFMessage
    {
        [DataMember(Name = "MessageFileStatus")]
        public MessageFileStatusType MessageFileStatus { get; set; }

        public SUDFMessageDownloadResource()
        {
        }

        /// <summary>
        /// Copies all twelve SUDFMessage properties; Categories shares the same list object rather
        /// than a copy, MessageFileStatus stays at its default, and a property added to SUDFMessage
        /// must be copied here too.
        /// </summary>
        public SUDFMessageDownloadResource(SUDFMessage message)
        {
            this.Categories = message.Categories;
            this.Desc = message.Desc;
            this.DetectExe = message.DetectExe;
            this.DetectParam = message.DetectParam;
            this.Guid = message.Guid;
            this.HtmlFile = message.HtmlFile;
            this.Severity = message.Severity;
            this.SolFlag = message.SolFlag;
            this.Title = message.Title;
            this.Version = message.Version;
            this.UseCaseGroup = message.UseCaseGroup;
            this.SearchTagGroup = message.SearchTagGroup;
        }

    }
}
