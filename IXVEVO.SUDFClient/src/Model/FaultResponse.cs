/*
 * Holds one fault entry from a service reply, each string property bound to the DataMember name
 * shown, and formats the main fields for log output.
 */
using System.Runtime.Serialization;

namespace IXVEVO.SUDFClient.Model
{
    public class FaultResponse
    {
        [DataMember(Name = "AcceptedValues")]
        public string AcceptedValues { get; set; }

        [DataMember(Name = "FieldName")]
        public string FieldName { get; set; }

        [DataMember(Name = "ErrorType")]
        public string ErrorType { get; set; }

        [DataMember(Name = "Origin")]
        public string Origin { get; set; }

        [DataMember(Name = "ReturnCode")]
        public string ReturnCode { get; set; }

        [DataMember(Name = "StatusText")]
        public string StatusText { get; set; }

        [DataMember(Name = "DebugMessage")]
        public string DebugMessage { get; set; }

        [DataMember(Name = "DebugStackTrace")]
        public string DebugStackTrace { get; set; }

        /// <summary>
        /// Only six fields are written, leaving out DebugMessage and DebugStackTrace; a null
        /// property shows as an empty value, as in "ErrorType=,FieldName=...".
        /// </summary>
        public override string ToString()
        {
            return string.Format("ErrorType={0},FieldName={1},AcceptedValues={2},Origin={3},ReturnCode={4},StatusText={5}", ErrorType, FieldName, AcceptedValues, Origin, ReturnCode, StatusText);
        }
    }
}
