/*
 * Represents one message attached to a device, with its identity, display text, flags and a
 * history of status changes. Severity, Type, Source and Status are nullable integers whose
 * meanings are not defined here, and DateSaved is kept as a string. StatusHistory holds
 * DeviceMessageStatusHistoryInterchange entries and, like every member, is null unless the
 * constructor or a caller sets it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class DeviceMessageInterchange 
    {
        /// <summary>
        /// Leaves every member null, including StatusHistory, which callers must check before
        /// iterating.
        /// </summary>
        public DeviceMessageInterchange(){}

        /// <summary>
        /// The last parameter is spelled usecaseGroud, so a named argument must use that spelling
        /// even though it fills UseCaseGroup.
        /// </summary>
        public DeviceMessageInterchange(bool? isDeleted = null, string messageId = null, int? severity = null, int? type = null, int? source = null, string webUrl = null, string dateSaved = null, string title = null, string description = null, IList<DeviceMessageStatusHistoryInterchange> statusHistory = null, int? status = null, bool? canDelete = null, string usecaseGroud = null)
        {
            // IsDeleted and CanDelete are nullable, so each has three states: true, false, and
            // null when not set.
            IsDeleted = isDeleted;
            MessageId = messageId;
            // Severity, Type and Source are stored as raw integers with no range check, so any
            // value, including a negative one, is kept.
            Severity = severity;
            Type = type;
            Source = source;
            WebUrl = webUrl;
            DateSaved = dateSaved;
            Title = title;
            Description = description;
            // The history list is stored by reference, not copied.
            StatusHistory = statusHistory;
            Status = status;
            CanDelete = canDelete;
            UseCaseGroup = usecaseGroud;
        }

        /// <label>IsDeleted</label>
        /// <description>IsDeleted</description>
        [DataMember(Name="IsDeleted")]
        public bool? IsDeleted { get; set; }

        /// <label>MessageId</label>
        /// <description>MessageId</description>
        [DataMember(Name="MessageId")]
        public string MessageId { get; set; }

        /// <label>Severity</label>
        /// <description>Severity</description>
        [DataMember(Name="Severity")]
        public int? Severity { get; set; }

        /// <label>Type</label>
        /// <description>Type</description>
        [DataMember(Name="Type")]
        public int? Type { get; set; }

        /// <label>Source</label>
        /// <description>Source</description>
        [DataMember(Name="Source")]
        public int? Source { get; set; }

        /// <label>WebUrl</label>
        /// <description>WebUrl</description>
        [DataMember(Name="WebUrl")]
        public string WebUrl { get; set; }

        /// <label>DateSaved</label>
        /// <description>DateSaved</description>
        [DataMember(Name="DateSaved")]
        public string DateSaved { get; set; }

        /// <label>Title</label>
        /// <description>Title</description>
        [DataMember(Name="Title")]
        public string Title { get; set; }

        /// <label>Description</label>
        /// <description>Description</description>
        [DataMember(Name="Description")]
        public string Description { get; set; }

        /// <label>StatusHistory</label>
        /// <description>List of DeviceMessageStatusHistory	  for Devices Messages.</description>
        [DataMember(Name="StatusHistory")]
        public IList<DeviceMessageStatusHistoryInterchange> StatusHistory { get; set; }

        /// <label>Status</label>
        /// <description>Status</description>
        [DataMember(Name="Status")]
        public int? Status { get; set; }

        /// <label>CanDelete</label>
        /// <description>Whether the message can be deleted</description>
        [DataMember(Name="CanDelete")]
        public bool? CanDelete { get; set; }

        /// <label>UseCaseGroup</label>
        /// <description>UseCaseGroup</description>
        [DataMember(Name="UseCaseGroup")]
        public string UseCaseGroup { get; set; }

    }
}
