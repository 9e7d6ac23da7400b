using System.Xml;

namespace VelriFen
{
    /// <summary>
    /// Encapsulate the information of an SSF Cab that needs to be installed
    /// </summary>
    public class PostDownloadItem
    {
        /// <summary>
        /// May be null when the server entry has no Post element; InstallAll then unpacks into the
        /// root.
        /// </summary>
        public XmlNode PostNode { get; set; }
        public string CabFile { get; set; }

        public PostDownloadItem() { }

        public PostDownloadItem(XmlNode node, string localCabFile)
        {
            PostNode = node;
            CabFile = localCabFile;
        }
    }
    
}
