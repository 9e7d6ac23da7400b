/*
 * Adds a server certificate check to ServicePointManager for the lifetime of the object: the
 * constructor adds a callback and Dispose removes it. The callback judges only connections whose
 * sender is the given request, or every connection when request is null. Other senders go to the
 * callback registered before, or to a plain "no policy errors" test when there was none.
 * ValidateSSLCertificate rejects chain and policy errors, then accepts only subjects containing
 * one of a fixed set of substrings, unless the subject check is waived. Each rejection records a
 * code, exposed through the read-only properties.
 */
using System;
using System.Net;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace IXVEVO.SupportFramework.ServiceManager.Utilities
{
    public class ServerCertificateValidationScope : IDisposable
    {
        /// <summary>
        /// Holds the last OpErrorCode set by validation. It is set to Success only when a subject
        /// matches, so a pass with the subject check waived leaves it unchanged.
        /// </summary>
        private int _ErrorType = 0;
        private int _ChainStatusFlagsError = 0;
        private int _PolicyError = 0;

        private readonly RemoteCertificateValidationCallback _callback;
        bool _ignoreCertSubjectCheck=false;

        public int ErrorType { get { return _ErrorType; } }

        public int X509ChainStatusFlagsError {  get { return _ChainStatusFlagsError; } }

        public int PolicyError { get { return _PolicyError; } }

        /// <summary>
        /// Runs once per process before the type is first used, and raises the global default
        /// connection limit to 15.
        /// </summary>
        static ServerCertificateValidationScope()
        {
            ServicePointManager.DefaultConnectionLimit = 15;
        }

        /// <summary>
        /// Registers no callback; _callback stays null, and removing a null delegate in Dispose
        /// changes nothing.
        /// </summary>
        public ServerCertificateValidationScope()
        {
        }

        /// <summary>
        /// The waiver is assigned after the chained constructor has registered the callback; this
        /// still works because the flag is read only when validation runs.
        /// </summary>
        public ServerCertificateValidationScope(object request, bool ignoreCertSubjectCheck = false) : this(request)
        {
            this._ignoreCertSubjectCheck = ignoreCertSubjectCheck;
        }
        
        public ServerCertificateValidationScope(object request)
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ServerCertificateValidationScope: setting up callback");
            // Captured before this scope's callback is added, so other senders are passed to
            // whatever chain existed earlier, including callbacks from outer scopes.
            RemoteCertificateValidationCallback previous = ServicePointManager.ServerCertificateValidationCallback;
            _callback = (sender, certificate, chain, errors) =>
            {
                if (sender != request && request != null)
                {
                    return previous == null ? errors == SslPolicyErrors.None : previous(sender, certificate, chain, errors);
                }
                return ValidateSSLCertificate(sender, certificate, chain, errors);
            };
            // Added with +=, so this joins the existing multicast chain rather than replacing it.
            ServicePointManager.ServerCertificateValidationCallback += _callback;
        }

        public void Dispose()
        {
            if (ServicePointManager.ServerCertificateValidationCallback != null)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ServerCertificateValidationScope: removing callback");
                ServicePointManager.ServerCertificateValidationCallback -= _callback;
            }
        }

        public bool ValidateSSLCertificate(object sender, X509Certificate certificate,
             X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            string svrSubject;
            HttpWebRequest request;

            try
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Enter into function ValidateSSLCertificate");

                // With a chain-error flag, the first ChainStatus entry that is not NoError rejects
                // the certificate and records its flags. If chain is null or every entry is
                // NoError, the subject check below decides.
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                    {
                        if (chain != null && chain.ChainStatus != null)
                        {
                            foreach (X509ChainStatus status in chain.ChainStatus)
                            {
                                if (status.Status != X509ChainStatusFlags.NoError)
                                {
                                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("There're ssl errors: " + status.StatusInformation);
                                    _ErrorType = (int)OpErrorCode.SSLChainValidationFail;
                                    _ChainStatusFlagsError = (int)status.Status;

                                    return false;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any error set without the chain bit, such as a name mismatch, is
                        // rejected with the raw policy flags stored.
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("There're other ssl policy errors: " + sslPolicyErrors);
                        _ErrorType = (int)OpErrorCode.SSLPolicyValidationFail;
                        _PolicyError = (int)sslPolicyErrors;
                        return false;
                    }
                }

                if (_ignoreCertSubjectCheck)
                {
                    return true;
                }

                // The cast is used only for logging the address; it is null when the sender is not
                // an HttpWebRequest.
                request = sender as HttpWebRequest;

                if(DebugLog.IsDebug) DebugLog.LogDebugMessage("check certificate subject");
                X509Certificate2 _cert = new X509Certificate2(certificate);
                svrSubject = _cert.Subject;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage(svrSubject);

                // The subject is lowercased once per test and checked with Contains, so a
                // substring anywhere in the distinguished name is accepted.
                if (svrSubject.ToLowerInvariant().Contains("o=vendor inc") || 
                    svrSubject.ToLowerInvariant().Contains(".vendorcorp.example") ||
                    svrSubject.ToLowerInvariant().Contains(".vendor.example") ||
                    svrSubject.ToLowerInvariant().Contains(".cloud.vendor.example") ||
                    svrSubject.ToLowerInvariant().Contains(".vendorcloud.example"))
                {
                    if (request != null)
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("current certificate is a valid hp certificate, the request is from: " + request.Address);
                    }
                    _ErrorType = (int)OpErrorCode.Success;
                    return true;
                }
                else
                {
                    // An unmatched subject falls through to the final return false.
                    _ErrorType = (int)OpErrorCode.IsNotHpServer;
                }
            }
            catch (Exception ex) // exception in callback, don't throw, output log and return
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("exception in ValidateSSLCertificate: " + ex.Message);
                    DebugLog.LogDebugMessage("Stacktrace: " + ex.StackTrace);
                }

                // The exception never leaves the callback and counts as a rejection.
                _ErrorType = (int)OpErrorCode.ExceptionOccurInCertValidateCallback;
            }
            return false;
        }
    }
}
