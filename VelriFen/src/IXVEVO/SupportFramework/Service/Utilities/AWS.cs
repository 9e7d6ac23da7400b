using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace IXVEVO.SupportFramework.Service.Utilities
{
    /// <summary>
    /// Calls the support service's API gateway over https. Its host and API key default to the
    /// program's appSettings "ServiceHost" and "ServiceApiKey"; the server must be the vendor's
    /// (ServerCertificateValidationScope). Null when the call fails.
    /// </summary>
    public static class AWS
    {
        public static string WebGet(string authorizationHeader, string pathAndQuery, string webHost, string apiKey)
        {
            return Call("GET", pathAndQuery, null, authorizationHeader, webHost, apiKey);
        }

        public static string WebPost(string jsonPayload, string apiName)
        {
            return Call("POST", apiName, jsonPayload, null, null, null);
        }

        private static string Call(string method, string pathAndQuery, string body, string authorization, string webHost, string apiKey)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("https://" + (webHost ?? ConfigurationManager.AppSettings["ServiceHost"]) + "/" + pathAndQuery);
                request.Method = method;
                request.Timeout = 30000;
                request.Headers.Add("x-api-key", apiKey ?? ConfigurationManager.AppSettings["ServiceApiKey"]);
                if (!string.IsNullOrEmpty(authorization))
                {
                    request.Headers.Add("Authorization", authorization);
                }
                using (new ServerCertificateValidationScope(request))
                {
                    if (body != null)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        request.ContentType = "application/json; charset=utf-8";
                        request.ContentLength = bytes.Length;
                        using (Stream stream = request.GetRequestStream())
                        {
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("AWS " + method + " " + pathAndQuery + ": " + e.Message);
                return null;
            }
        }
    }
}
