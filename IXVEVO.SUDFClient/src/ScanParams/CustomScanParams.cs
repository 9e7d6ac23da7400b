using System.Collections.Generic;

namespace IXVEVO.SUDFClient.ScanParams
{
    /// <summary>
    /// Represents scan parameters.
    /// </summary>
    public class CustomScanParams : IParams
    {
        /// <summary>
        /// Gets or sets the GUID list.
        /// </summary>
        /// <value>The GUID list.</value>
        public List<string> GUIDList { get; set; }
    }
}
