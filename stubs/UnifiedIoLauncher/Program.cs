// Stand-in for UnifiedIoLauncher.exe, the device I/O host (not part of the product): it serves
// IUnifiedIoContract for the guid it is started with, at UnifiedIoEndpoint's address, until it
// is killed. Web devices are read over HTTP from the printer's address; this host has no USB
// printer, so a Usb device never verifies.
using System;
using System.Net;
using System.ServiceModel;
using System.Threading;
using VellaTia.Contracts;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
class UnifiedIo : IUnifiedIoContract
{
    UnifiedLedmSource _source;
    string _host;

    public void Initialize(UnifiedLedmSource source, string host)
    {
        _source = source;
        _host = host;
    }

    public bool VerifyAddress()
    {
        return _source == UnifiedLedmSource.Web && GetLedmData("/DevMgmt/DiscoveryTree.xml") != null;
    }

    public string GetLedmData(string ledmFilePath)
    {
        if (_source != UnifiedLedmSource.Web)
        {
            return null;
        }
        try
        {
            using (var client = new WebClient())
            {
                return client.DownloadString("http://" + _host + ledmFilePath);
            }
        }
        catch (WebException)
        {
            return null;
        }
    }

    static void Main(string[] args)
    {
        var host = new ServiceHost(new UnifiedIo());
        host.AddServiceEndpoint(typeof(IUnifiedIoContract), UnifiedIoEndpoint.CreateBinding(), UnifiedIoEndpoint.GetServiceEndpoint(args[0]));
        host.Open();
        Thread.Sleep(Timeout.Infinite);
    }
}
