/*
 * Converts between JSON text and objects using DataContractJsonSerializer, passing the text
 * through an in-memory UTF-8 stream in both directions. PhoneticConfigurationHelper uses it for
 * its configuration arrays.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DuplicateDetection.Plugins.Helpers
{
    public static class JsonConvert
    {
        public static T DeserializeObject<T>(string json)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));

                var writer = new StreamWriter(stream);
                writer.Write(json);
                writer.Flush();
                // Rewinds after writing; otherwise ReadObject would start at the end of the stream
                // and find nothing to read.
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        public static string SerializeObject<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                // With no item limit, large graphs serialize whole, and type hints are written
                // only where the declared type is not enough.
                var s = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = int.MaxValue, IgnoreExtensionDataObject = true, EmitTypeInformation = System.Runtime.Serialization.EmitTypeInformation.AsNeeded });
                s.WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
