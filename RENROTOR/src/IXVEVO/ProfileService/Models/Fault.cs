/*
 * Describes one fault entry: where it came from, a return code, a status text and debug details.
 * The response types carry lists of these in FaultItemList.
 */
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class Fault 
    {
        public Fault(){}

        /// <summary>
        /// ReturnCode is a string, not a number, so codes compare as text; DebugMessage and
        /// DebugStackTrace are plain strings stored as given.
        /// </summary>
        public Fault(string origin = null, string returnCode = null, string statusText = null, string debugMessage = null, string debugStackTrace = null)
        {
            Origin = origin;
            ReturnCode = returnCode;
            StatusText = statusText;
            // The debug fields stay null when not supplied, so code that logs or shows them must
            // handle null.
            DebugMessage = debugMessage;
            DebugStackTrace = debugStackTrace;
        }

        /// <label>Origin</label>
        /// <description>Origin</description>
        [DataMember(Name="Origin")]
        public string Origin { get; set; }

        /// <label>ReturnCode</label>
        /// <description>ReturnCode</description>
        [DataMember(Name="ReturnCode")]
        public string ReturnCode { get; set; }

        /// <label>StatusText</label>
        /// <description>StatusText</description>
        [DataMember(Name="StatusText")]
        public string StatusText { get; set; }

        /// <label>DebugMessage</label>
        /// <description>DebugMessage</description>
        [DataMember(Name="DebugMessage")]
        public string DebugMessage { get; set; }

        /// <label>DebugStackTrace</label>
        /// <description>DebugStackTrace</description>
        [DataMember(Name="DebugStackTrace")]
        public string DebugStackTrace { get; set; }
    }
}
