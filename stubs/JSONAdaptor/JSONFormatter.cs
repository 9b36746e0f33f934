// Stand-in for the agent's JSON library: hands the work to Newtonsoft.Json. A JSON object is read
// as a Hashtable, an array as an ArrayList and a value as its plain value.
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JSONAdaptor
{
    public class JSONFormatter
    {
        private static readonly JSONFormatter instance = new JSONFormatter();

        public static JSONFormatter Instance
        {
            get { return instance; }
        }

        public object ReadObjectFromFile(string path)
        {
            return ToObject(JToken.Parse(File.ReadAllText(path)));
        }

        public string ToJSON(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        private static object ToObject(JToken token)
        {
            switch (token)
            {
                case JObject jsonObject:
                    var table = new Hashtable();
                    foreach (var property in jsonObject.Properties())
                    {
                        table[property.Name] = ToObject(property.Value);
                    }
                    return table;
                case JArray jsonArray:
                    var list = new ArrayList();
                    foreach (var item in jsonArray)
                    {
                        list.Add(ToObject(item));
                    }
                    return list;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
