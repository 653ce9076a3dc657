/*
 * Converts objects to and from JSON strings through DataContractJsonSerializer and an in-memory
 * stream.
 */
using System.IO;
using System.Runtime.Serialization.Json;


namespace ValnoTra
{
    public class JsonSerialization
    {
        public static string ToJson<T>(T objectToSerialize)
        {
            var stream = new MemoryStream();
            var serializer = new DataContractJsonSerializer(typeof(T));
            serializer.WriteObject(stream, objectToSerialize);
            // The stream must be rewound after writing, or the reader would start at the end and
            // return an empty string.
            stream.Position = 0;
            var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        public static T FromJson<T>(string jsonObjectToDeserialize)
        {
            var stream = new MemoryStream();
            var serializer = new DataContractJsonSerializer(typeof(T));
            var writer = new StreamWriter(stream);
            T result = default(T);

            writer.Write(jsonObjectToDeserialize);
            // Flushing pushes the buffered text into the stream before it is rewound and read.
            writer.Flush();
            stream.Position = 0;
            result = (T)serializer.ReadObject(stream);
            return result;
        }
    }
}
