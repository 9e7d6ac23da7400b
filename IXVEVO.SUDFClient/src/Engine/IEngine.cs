using System;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;

namespace IXVEVO.SUDFClient.Engine
{
    /// <summary>
    /// Runs one kind of scan in the background.
    /// </summary>
    public interface IEngine
    {
        event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        void StartAsync(IParams scanParams);

        void Cancel();
    }
}
