using System;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;

namespace IXVEVO.SUDFClient.Task
{
    /// <summary>
    /// One step of a scan; it reports its progress and ends with RunCompleted.
    /// </summary>
    public interface ITask
    {
        event EventHandler<ScanCompletedEventArgs> RunCompleted;

        event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

        void Run(IParams scanParams);

        void Cancel();
    }
}
