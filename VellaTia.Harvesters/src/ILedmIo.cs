/*
 * Disposable contract to verify an address and fetch data by path.
 */
using System;

namespace VellaTia.Harvesters
{
    public interface ILedmIo : IDisposable
    {
        bool VerifyAddress();
        string GetLedmData(string ledmFilePath);
    }
}
