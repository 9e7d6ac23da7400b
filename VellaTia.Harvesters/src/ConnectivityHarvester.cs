/*
 * Classifies a product instance address by its URI scheme and yields one connectivity.tmp file.
 * The file's text is USB for usb, NW for http or https, and the scheme itself for anything else.
 * An address that does not parse as a URI yields no file.
 */
namespace VellaTia.Harvesters
{
    using System;
    using System.Collections.Generic;
    using VellaTia.Common;

    public class ConnectivityHarvester : IHarvester
    {
        private const string NetworkConnectivityType = "NW";
        private const string UsbConnectivityType = "USB";

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            Uri url;

            try
            {
                url = new Uri(productInstance);
            }
            catch (Exception)
            {
                yield break;
            }

            var connectivityFile = new HarvestedFile
            {
                Filename = "connectivity.tmp",
            };

            switch (url.Scheme)
            {
                case "usb":
                    connectivityFile.Text = UsbConnectivityType;
                    break;
                case "http":
                case "https":
                    connectivityFile.Text = NetworkConnectivityType;
                    break;
                default:
                    connectivityFile.Text = url.Scheme;
                    break;
            }

            yield return connectivityFile;
        }
    }
}
