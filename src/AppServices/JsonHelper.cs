/*
 * Parses pJson, selects the token at the JSONPath pKeyName and deserializes it into pObj's runtime
 * type. Any failure, including a missing path, yields null.
 */
using System;

namespace LantaNia.AppServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


public static class JsonHelper {

    public static Object? GetObjectByPath(object pObj, string pJson, string pKeyName) {
        try {
            JObject obj = JObject.Parse(pJson);
            return JsonConvert.DeserializeObject(obj.SelectToken(pKeyName).ToString(), pObj.GetType());
        }
        catch (Exception) {
            return null;
        }
    }

}
