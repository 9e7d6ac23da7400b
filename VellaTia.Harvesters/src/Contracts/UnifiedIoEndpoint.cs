using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace VellaTia.Contracts
{
    /// <summary>
    /// Where UnifiedIoLauncher.exe hosts the reader of one guid, and the binding to reach it: a
    /// named pipe on Windows; on a host whose WCF has no named pipes (Mono), HTTP on a loopback
    /// port computed from the guid.
    /// </summary>
    public static class UnifiedIoEndpoint
    {
        public static bool HasNamedPipes
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        public static string GetServiceEndpoint(string guid)
        {
            if (HasNamedPipes)
            {
                return "net.pipe://localhost/UnifiedIo/" + guid;
            }

            int hash = 0;
            foreach (char c in guid)
            {
                hash = (hash * 31 + c) % 20000;
            }
            return string.Format("http://127.0.0.1:{0}/UnifiedIo/{1}", 40000 + hash, guid);
        }

        public static Binding CreateBinding()
        {
            if (HasNamedPipes)
            {
                // The string quota is raised so large LEDM documents fit in one reply.
                return new NetNamedPipeBinding()
                {
                    ReaderQuotas =
                    {
                        MaxStringContentLength = int.MaxValue - 1,
                    }
                };
            }

            return new BasicHttpBinding()
            {
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas =
                {
                    MaxStringContentLength = int.MaxValue - 1,
                }
            };
        }
    }
}
