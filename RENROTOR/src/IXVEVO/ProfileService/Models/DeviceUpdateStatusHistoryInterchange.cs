/*
 * Records one status change of a device update: a string change date, then Status and two result
 * codes, Result and Result2, all as nullable integers.
 */
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class DeviceUpdateStatusHistoryInterchange 
    {
        public DeviceUpdateStatusHistoryInterchange(){}

        /// <summary>
        /// Differs from the message history entry only by the extra result2 argument; any argument
        /// left out stays null.
        /// </summary>
        public DeviceUpdateStatusHistoryInterchange(string changeDate = null, int? status = null, int? result = null, int? result2 = null)
        {
            ChangeDate = changeDate;
            Status = status;
            Result = result;
            // Result2 is set independently of Result, so either may be null while the other holds
            // a value.
            Result2 = result2;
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

        /// <label>Result2</label>
        /// <description>Result2</description>
        [DataMember(Name="Result2")]
        public int? Result2 { get; set; }

    }
}
