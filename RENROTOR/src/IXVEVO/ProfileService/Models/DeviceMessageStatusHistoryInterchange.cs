/*
 * Records one status change of a device message: when it happened, as an unparsed string, and the
 * Status and Result codes as nullable integers.
 */
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class DeviceMessageStatusHistoryInterchange 
    {
        public DeviceMessageStatusHistoryInterchange(){}

        /// <summary>
        /// Each argument is optional, so a history entry may carry only a status with no date or
        /// result.
        /// </summary>
        public DeviceMessageStatusHistoryInterchange(string changeDate = null, int? status = null, int? result = null)
        {
            ChangeDate = changeDate;
            Status = status;
            Result = result;
        }

        /// <label>ChangeDate</label>
        /// <description>ChangeDate</description>
        [DataMember(Name="ChangeDate")]
        public string ChangeDate { get; set; }

        /// <label>Status</label>
        /// <description>Status</description>
        [DataMember(Name="Status")]
        public int? Status { get; set; }

        /// <label>Result</label>
        /// <description>Result</description>
        [DataMember(Name="Result")]
        public int? Result { get; set; }

    }
}
