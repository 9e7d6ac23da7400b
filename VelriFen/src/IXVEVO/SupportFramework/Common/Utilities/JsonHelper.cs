using System.Web.Script.Serialization;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// JSON of the service models, matched to their properties by name.
    /// </summary>
    public static class JsonHelper
    {
        public static T JsonDeserialize<T>(string json)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(json);
        }

        public static string JsonSerializer<T>(T value)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }
    }
}
