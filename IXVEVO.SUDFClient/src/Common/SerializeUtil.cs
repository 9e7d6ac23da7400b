/*
 * Converts objects to and from JSON text with JavaScriptSerializer, and turns null input or any
 * thrown exception into an empty string or null result instead of raising it, so callers cannot
 * tell a failure from empty data.
 */
using System;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SUDFClient.Common
{
    public static class SerializeUtil
    {
        ///<summary>
        ///Serialize the object to string
        ///<summary>
        public static string Serialize<T>(T t)
        {
            try
            {
                // For non-nullable value types this check is always false, so only reference and
                // nullable types reach the empty-string branch.
                if (t == null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Input object is null in Serialize", DebugLog.IndentType.None);
                    }
                    return string.Empty;
                }
                // A new serializer is created on every call, so calls share no serializer state.
                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                return javaScriptSerializer.Serialize(t);
            }
            catch (Exception ex)
            {
                // The exception is logged only when debug output is enabled; otherwise it is
                // dropped silently.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Serialize: "+ex.Message, DebugLog.IndentType.None);
                }
                return string.Empty;
            }

 
        }

        ///<summary>
        ///DeSerialize the string to object
        ///<summary>
        internal static T Deserialize<T>(string input) where T : class
        {
            try
            {
                if (String.IsNullOrEmpty(input))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Input string is empty in Deserialize", DebugLog.IndentType.None);
                    }
                    // Because T is constrained to class, default(T) is null here.
                    return default(T);
                }
                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                return javaScriptSerializer.Deserialize<T>(input);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Deserialize: "+ex.Message, DebugLog.IndentType.None);
                }
                // Malformed JSON or a type mismatch also ends here, returning null just like empty
                // input.
                return default(T);
            }
 
        }      
    }
}
