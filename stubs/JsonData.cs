// Not a stand-in itself: JSON reading and writing (DataContractJsonSerializer) for the stand-ins
// of the REST services (white list, VIES, MDR) and their data files in data/.
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BrineNor.Stubs
{
    public static class JsonData
    {
        /// <summary>The JSON of o ("null" for null).</summary>
        public static string Write(object o)
        {
            if (o == null) return "null";
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(o.GetType()).WriteObject(ms, o);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>Reads text as T; null when it is not JSON of that shape.</summary>
        public static T Read<T>(string text) where T : class
        {
            try { return Parse<T>(text); }
            catch (System.Runtime.Serialization.SerializationException) { return null; }
        }

        /// <summary>Reads the data file data/name as T.</summary>
        public static T Load<T>(string name) where T : class
        {
            return Parse<T>(File.ReadAllText(Path.Combine(StubServer.DataDir, name), Encoding.UTF8));
        }

        /// <summary>Reads text as T; throws when it is not JSON.</summary>
        public static T Parse<T>(string text) where T : class
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text ?? "")))
                return new DataContractJsonSerializer(typeof(T)).ReadObject(ms) as T;
        }
    }
}
