/*
 * Event data pairing one SUDFMessage with its DetectionResult. The constructor and getters are
 * internal, so only code in this assembly can create or read it.
 */
using IXVEVO.SUDFClient.Common;
using System;
namespace IXVEVO.SUDFClient.Model
{
    /// <summary>
    /// Carries one message's detection outcome. Both values are fixed at construction.
    /// </summary>
    internal class MessageDetectionCompletedEventArgs : EventArgs
    {
        private DetectionResult _result;

        private SUDFMessage _message;

        /// <summary>
        /// Neither argument is checked, so a null message reaches handlers as null.
        /// </summary>
        internal MessageDetectionCompletedEventArgs(DetectionResult result, SUDFMessage message)
        {
            _result = result;
            _message = message;
        }

        internal DetectionResult Result
        {
            get { return _result; }
        }

        internal SUDFMessage Message
        {
            get { return _message; }
        }
    }
}
