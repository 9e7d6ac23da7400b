/*
 * Carries one progress report: a status text, a percentage and an optional user state, all set
 * once in the constructor and read back through getters. The custom engine passes each step's
 * status in the user state.
 */
using System;
using System.Security.Permissions;
namespace IXVEVO.SUDFClient.Model
{
    [HostProtection(SecurityAction.LinkDemand, SharedState = true)]
    [Serializable]
    public class ScanProgressChangedEventArgs : EventArgs
    {
        private string _scanEventDetails;


        private readonly int _progressPercentage;

        private readonly object _userState;

        public ScanProgressChangedEventArgs(string eventDetails,  int progressPercentage, object userState = null)
        {
            _scanEventDetails = eventDetails;
            // Stored as given, with no clamping to the 0 to 100 range.
            _progressPercentage = progressPercentage;
            _userState = userState;
        }

        public string ScanEventDetails { get { return this._scanEventDetails; } }

        public int ProgressPercentage
        {
            get
            {
                return this._progressPercentage;
            }
        }

        public object UserState
        {
            get
            {
                return this._userState;
            }
        }
    }
}
