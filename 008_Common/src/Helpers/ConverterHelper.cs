/*
 * JSON conversion helpers. Strings and web response bodies go through Newtonsoft JsonConvert, and
 * memory streams go through DataContractJsonSerializer for the type T.
 */
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;

namespace Common.Helpers
{
    public static class ConverterHelper
    {
        /// <summary>
        /// Reads the entire response body as text and deserializes it through FromJson.
        /// </summary>
        public static T ConvertWebResponseToObject<T>(WebResponse response)
        {
            var sr = new StreamReader(response.GetResponseStream());
            string readString = sr.ReadToEnd();
            return FromJson<T>(readString);
        }

        public static T FromJson<T>(string jsonObjectToDeserialize)
        {
            return JsonConvert.DeserializeObject<T>(jsonObjectToDeserialize);
        }

        public static string ToJson(object o)
        {
            return JsonConvert.SerializeObject(o);
        }

        /// <summary>
        /// T selects the data contract used to write o. The returned stream is left positioned at
        /// its end, so a caller must reset Position to 0 before passing it to
        /// DeSerializeObjectFromMemoryStream, which reads from the current position.
        /// </summary>
        public static MemoryStream SerializeObjectToMemoryStream<T>(object o)
        {
            var res = new MemoryStream();
            var serializer = new DataContractJsonSerializer(typeof(T));
            serializer.WriteObject(res, o);
            return res;
        }

        public static T DeSerializeObjectFromMemoryStream<T>(MemoryStream ms)
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            return (T)ser.ReadObject(ms);
        }
    }
}
