using IXVEVO.SUDFClient.Common;
using System;
namespace IXVEVO.SUDFClient.Model
{
    /// <summary>
    /// Carries one message's detection outcome. Both values are fixed at construction.
    /// </summary>
    internal class MessageDetectionCompletedEventArgs : EventArgs
    {
        private DetedtionResult _result;

        private SUDFMessage _message;

        internal MessageDetectionCompletedEventArgs(DetedtionResult result, SUDFMessage message)
        {
            _result = result;
            _message = message;
        }

        internal DetedtionResult Result
        {
            get { return _result; }
        }

        internal SUDFMessage Message
        {
            get { return _message; }
        }
    }
}
