/*
 * Reads typed values out of an object-keyed metadata dictionary and renders that dictionary for
 * logs. Values that arrive as JSON arrays or objects are converted through Json.NET, and anything
 * else is cast directly. A missing key, a failed conversion or a null result reports false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenneTo.DownloadManager.Communication.Extensions
{
    internal static class MetadataExtensions
    {
        internal static bool TryFromMetadata<TResult>(this Dictionary<object, object> metadata, string key, out TResult result)
        {
            result = default;
            if (metadata == null || !metadata.ContainsKey(key))
            {
                return false;
            }

            try
            {
                if (metadata[key] is JArray jArray)
                {
                    result = jArray.ToObject<TResult>();
                }
                else if (metadata[key] is JObject jObject)
                {
                    result = jObject.ToObject<TResult>();
                }
                else
                {
                    result = (TResult)metadata[key];
                }
            }
            catch (Exception)
            {
                return false;
            }

            // A key that is present but holds null, or converts to null, still yields false, so
            // callers cannot tell it apart from a missing key.
            return !Equals(result, null);
        }

        internal static string ToLogString(this Dictionary<object, object> metadata)
        {
            return string.Join(Environment.NewLine, metadata.Select(x => $"{x.Key}={JsonConvert.SerializeObject(x.Value)}"));
        }
    }
}
