using System.Xml.Serialization;

namespace IXVEVO.SUDFClient.ScanParams
{
    /// <summary>
    /// Represents scan parameters.
    /// </summary>
    public class SUDFParams : IParams
    {
        /// <summary>
        /// Gets or sets the client.
        /// </summary>
        /// <value>The client.</value>
        public string Client { get; set; }

        /// <summary>
        /// Gets or sets the system id.
        /// </summary>
        /// <value>The sys id.</value>
        public string SysId { get; set; }

        /// <summary>
        /// Gets or sets the product line.
        /// </summary>
        /// <value>The product line.</value>
        public string ProductLine { get; set; }

        /// <summary>
        /// Gets or sets the OS.
        /// </summary>
        /// <value>The OS.</value>
        internal string OS { get; set; }

        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        /// <value>The language.</value>
        public string Language { get; set; }

        /// <summary>
        /// Gets or sets the country.
        /// </summary>
        /// <value>The country.</value>
        public string Country { get; set; }

        /// <summary>
        /// Gets or sets the automatic.
        /// </summary>
        /// <value>The automatic.</value>
        public string Auto { get; set; }

        /// <summary>
        /// Gets or sets the opt in.
        /// </summary>
        /// <value>The opt in.</value>
        public string Optin { get; set; }

        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        /// <value>
        /// The session id.
        /// </value>
        public string SessionID { get; set; }
    }
}
