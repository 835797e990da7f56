/*
 * Converts objects to JSON strings and back with JavaScriptSerializer. A new serializer is created
 * on each call, so the calls share no state.
 */
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace SharePoint.Jalvaza.Sandbox.Core
{
    static class Helpers
    {
        public static string SerializeObject(object obj)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);
        }

        public static T DeserializeObject<T>(string json)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(json);
        }
    }
}
