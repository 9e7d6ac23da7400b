/*
 * Carries the outcome of a scan: an error, a cancel flag and a user state fixed at construction,
 * plus one settable flag. ScanResult offers the user state typed as a list of scan results.
 */
using IXVEVO.SUDFClient.ScanResult;
using System;
using System.Collections.Generic;
using System.Security.Permissions;
namespace IXVEVO.SUDFClient.Model
{
    [HostProtection(SecurityAction.LinkDemand, SharedState = true)]
    [Serializable]
    public class ScanCompletedEventArgs : EventArgs
    {
        private readonly Exception _error;

        private readonly bool _cancelled;

        private readonly object _userState;

        public ScanCompletedEventArgs(Exception error, bool cancelled, object userState = null)
        {
            this._error = error;
            this._cancelled = cancelled;
            this._userState = userState;
        }

        public Exception Error
        {
            get
            {
                return this._error;
            }
        }

        public bool Cancelled { get { return this._cancelled; } }


        /// <summary>
        /// The only writable member; the constructor does not set it, so it starts false.
        /// </summary>
        public bool StopRunning { get; set; }

        public object UserState
        {
            get
            {
                return this._userState;
            }
        }

        /// <summary>
        /// Returns null whenever the user state is not a List&lt;IScanResult&gt;, including when
        /// none was given.
        /// </summary>
        public List<IScanResult> ScanResult
        {
            get
            {
                return _userState as List<IScanResult>;
            }
        }
    }
}
