/*
 * Turns a product-instance URI into harvested texts. The URI's scheme picks a factory registered
 * with the dispatcher, which builds an ILedmIo reader for the host, and each template's file name
 * is then read through that reader and yielded as a HarvestedFile. A blank or malformed URI, a
 * missing host, a null reader, a failed address check or null templates give an empty sequence.
 * The reader sits in a using block inside the iterator, so it is disposed when enumeration ends or
 * the enumerator is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VellaTia.Common;
using VellaTia.Contracts;

namespace VellaTia.Harvesters
{
    public class LedmHarvester : IHarvester
    {
        public LedmHarvester()
        {
            // Default wiring: usb hosts are upper-cased before use, while http and https share the
            // web source with the host unchanged.
            ProductInstanceDispatcher = new ProductInstanceDispatcher<ILedmIo>();
            ProductInstanceDispatcher.Register(
                "usb",
                (u) => new UnifiedLedmIo(UnifiedLedmSource.Usb, u.Host.ToUpper()));

            ProductInstanceDispatcher.Register(
                "http",
                (u) => new UnifiedLedmIo(UnifiedLedmSource.Web, u.Host));

            ProductInstanceDispatcher.Register(
                "https",
                (u) => new UnifiedLedmIo(UnifiedLedmSource.Web, u.Host));
        }

        public LedmHarvester(IProductInstanceDispatcher<ILedmIo> productInstanceDispatcher)
        {
            ProductInstanceDispatcher = productInstanceDispatcher;
        }

        public IProductInstanceDispatcher<ILedmIo> ProductInstanceDispatcher { get; set; }

        /// <summary>
        /// Runs lazily, so the URI is not parsed and no reader is created until the caller starts
        /// enumerating.
        /// </summary>
        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            if (Utilities.IsNullOrWhiteSpace(productInstance))
                yield break;

            Uri u;
            try
            {
                u = new Uri(productInstance);
            }
            catch (UriFormatException)
            {
                yield break;
            }

            // Every scheme except file needs a host to be usable.
            if (u.Scheme != "file" && Utilities.IsNullOrWhiteSpace(u.Host))
                yield break;

            // test for file scheme with empty host and path
            if (u.Scheme == "file" && Utilities.IsNullOrWhiteSpace(u.Host) && Utilities.IsNullOrWhiteSpace(u.AbsolutePath))
                yield break;

            // try to create ledm instance
            ILedmIo ledm = ProductInstanceDispatcher.Resolve(u);

            // A null reader is allowed by using and is caught by the check inside.
            using (ledm)
            {
                if (ledm == null
                    || !ledm.VerifyAddress()
                    || templateFiles == null)
                    yield break;

                // A read failure yields null for that template instead of ending the sequence.
                // Example for non-file names: "/dev/a.xml" searches for a slash from index 1,
                // finds it at 4 and gives "a.xml"; a name with no further slash gets -1 + 1 = 0
                // and is kept whole.
                foreach (string filename in templateFiles.Select(x => x.FileName))
                {
                    HarvestedFile hf;

                    try
                    {
                        hf = new HarvestedFile
                        {
                            RelativePath = u.Scheme == "file" ? Path.GetDirectoryName(filename) : filename,
                            Filename = u.Scheme == "file" ? Path.GetFileName(filename) : filename.Substring(filename.IndexOf('/', filename.StartsWith("/") ? 1 : 0) + 1),
                            Text = ledm.GetLedmData(filename),
                        };
                    }
                    catch (Exception)
                    {
                        hf = null;
                    }
                    yield return hf;
                }
            }
        }
    }

}
