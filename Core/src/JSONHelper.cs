using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.Common;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core
{
    /// <summary>
    /// Reads JSON answers of stores and web services.
    /// </summary>
    public static class JSONHelper
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The JSON object, its values read with (string)jsonParsed["key"] and the like. Throws
        /// when the text is not a JSON object.
        /// </summary>
        public static JObject ParseJson(string json)
        {
            return JObject.Parse(json);
        }

        /// <summary>
        /// The top-level values of a JSON object as text (a nested object or array as its JSON).
        /// Null when the text is not a JSON object.
        /// </summary>
        public static Dictionary<string, string> JSONToDictionary(string json)
        {
            JObject parsed;
            try
            {
                parsed = JObject.Parse(json);
            }
            catch (JsonException e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed parsing JSON [" + json + "]"));
                return null;
            }

            var result = new Dictionary<string, string>();
            foreach (JProperty property in parsed.Properties())
            {
                JToken value = property.Value;
                switch (value.Type)
                {
                    case JTokenType.Null:
                    case JTokenType.Undefined:
                        result[property.Name] = null;
                        break;
                    case JTokenType.Object:
                    case JTokenType.Array:
                        result[property.Name] = value.ToString(Formatting.None);
                        break;
                    default:
                        result[property.Name] = (string)value;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// The JSON read into a T whose members are named as the JSON's keys.
        /// </summary>
        public static T ParseAndCastJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// An iTunes Search API answer; an empty result when there is no text.
        /// </summary>
        public static AppleiTunesFetchResult ParseITunesJSON(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new AppleiTunesFetchResult();
            }
            return JsonConvert.DeserializeObject<AppleiTunesFetchResult>(json) ?? new AppleiTunesFetchResult();
        }
    }
}
