// Stand-in for the framework's report engine HPSFReport.exe (not part of the product): it sends
// a usage report page, with its query, to the report server named by HKLM\SOFTWARE\MellaDor\
// HPActiveSupport\HPSF "ReportServer" (the web stand-in here). Run as a program, it sends the
// page and query given as its two arguments.
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace HPSFReport
{
    public static class ReportEngine
    {
        public static Task SendReportAsync(string page, string query)
        {
            return Task.Run(() =>
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MellaDor\HPActiveSupport\HPSF"))
                {
                    string server = key == null ? null : key.GetValue("ReportServer") as string;
                    using (var client = new WebClient())
                    {
                        client.DownloadString(server.TrimEnd('/') + "/helpandsupport/" + page + query);
                    }
                }
            });
        }

        static int Main(string[] args)
        {
            SendReportAsync(args[0], args.Length > 1 ? args[1] : "").Wait();
            return 0;
        }
    }
}
