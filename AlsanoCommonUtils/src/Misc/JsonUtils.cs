/*
 * Serializes lists of objects to a text file as one JSON document per line, and provides helpers
 * to read JSON back, flatten it into path-keyed dictionaries and compute a structural difference
 * between two JSON values. ExportEntities builds serializer settings from an ExportSettings
 * instance. ShouldSerializeContractResolver drops named properties and moves one property to the
 * front, so line-by-line diffs stay stable. The nested converters can be passed through
 * ExportSettings.JsonConverters to sort dictionaries and sets or to reformat decimals, strings and
 * IP addresses. The two flattening methods share one recursive walker, and the comparison methods
 * recurse over objects and arrays to return only what changed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Alsano.CommonUtils.Misc
{
    /// <summary>
    /// methods to export and import as json in text file 
    /// </summary>
    public static class JsonUtils
    {
        #region --------------------  Export -------------------     
        // (one json object per line)

        /// <summary>
        ///  writes one json for each entity. parameter *excludeFields* specifies a list of filed names to exclude by name. parameter *firstFieldName* controls which field name to be dumped on the first place. This is useful for gree file diff
        /// </summary>
        public static void ExportEntities<T>(List<T> entities, ExportSettings exportSettings = null)
        {
            // The resolver carries this call's exclude list and first field name, and Json.NET
            // caches contracts per resolver instance, so a new one is built for each call.
            // ReferenceLoopHandling.Ignore skips a property that points back to an object already
            // being written, instead of throwing.
            var jsettings = new JsonSerializerSettings
            {
                // always handled
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new ShouldSerializeContractResolver(exportSettings?.ExcludeFields, exportSettings?.FirstFieldName),
            };

            // Supplied converters replace the settings' converter list rather than being merged
            // into it; without them, default serialization applies.
            if (exportSettings?.JsonConverters != null)
            {
                jsettings.Converters = exportSettings.JsonConverters;
            }
            
            var jsonList = new List<string>();
            foreach (var entity in entities)
            {
                // Formatting is left at its default of None, so each entity becomes one compact
                // JSON string with no line breaks and fills exactly one line of the file.
                var json = JsonConvert.SerializeObject(entity, jsettings);
                jsonList.Add(json);
            }

            // WriteAllLines creates or overwrites the target file; an empty entity list yields an
            // empty file.
            File.WriteAllLines(exportSettings.FullPathFileName, jsonList);
        }

        /// <summary>
        ///  settings used for exporting json
        /// </summary>
        public class ExportSettings 
        {
            /// <summary>
            /// fields you do not wish to export as json. This can be used for exporting data wihtout user security info such as user passwords
            /// </summary>
            public List<string>? ExcludeFields { get; set; } = null;
            /// <summary>
            /// settings json format procedures
            /// </summary>
            public List<JsonConverter>? JsonConverters { get; set; } = null;
            /// <summary>
            /// full path of the file the json lines are written to
            /// </summary>
            public string FullPathFileName { get; set; } = null!;

            /// <summary>
            ///  set in specific json export.  Exporting json with the value *Id* as first can be very useful, diff these files by git for example
            /// </summary>
            public string? FirstFieldName { get; set; } = null;

        }

        /// <summary>
        ///  allow customize json serialization for dumping entity into json 
        /// </summary>
        public class ShouldSerializeContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Null means nothing is excluded; a set gives constant-time lookups for every property
            /// of every serialized instance.
            /// </summary>
            HashSet<string> _excludeFileds;
            private string? _firstFieldName;

            public ShouldSerializeContractResolver(List<string>? excludeFields = null,  string? firstFieldName = null)
            {
                _excludeFileds = excludeFields == null ? null : new HashSet<string>(excludeFields);
                _firstFieldName = firstFieldName;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = base.CreateProperties(type, memberSerialization).ToList();
                // The property named by _firstFieldName, or Id when none is given, is moved to
                // position 0 while the others keep the base resolver's order. For example, Name,
                // Id, Age becomes Id, Name, Age. Matching uses the JSON property name and is
                // case-sensitive; when nothing matches, the order is unchanged.
                var index = properties.FindIndex(x => x.PropertyName  == (_firstFieldName ?? "Id"));
                if (index >= 0)
                {
                    var firstField = properties[index];
                    properties.RemoveAt(index);
                    properties.Insert(0, firstField);
                }

                return properties;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                // The check uses the JSON property name, so a property renamed by an attribute
                // must be excluded by its new name. The lambda ignores the instance, so an
                // excluded name is dropped from every object of every type that has it.
                property.ShouldSerialize = instance => _excludeFileds == null || !_excludeFileds.Contains(property.PropertyName);

                return property;
            }
        }

        #region Json writing configurations
        // using with:   .Converters = new List<JsonConverter>() { new JsonUtils.SortDictionaryConverter<int, List<string>>() }  
        public class SortDictionaryConverter<TKey,TVal> : JsonConverter<Dictionary<TKey, TVal>>
        {
            public override void WriteJson(JsonWriter writer, Dictionary<TKey, TVal> value, JsonSerializer serializer)
            {
                var propertyObject = new JObject();
                // Entries are written in ascending key order by the key type's default comparer,
                // and keys become property names through ToString. For example, {2:"b",1:"a"} is
                // written as {"1":"a","2":"b"}.
                foreach (var kv in value.ToList().OrderBy(x => x.Key))
                {
                    // Values go through the same serializer, so the other configured converters
                    // and settings apply to nested values too; null values become JSON null.
                    // JObject.Add throws if two keys produce the same ToString text.
                    propertyObject.Add(kv.Key.ToString(), kv.Value is null ? JValue.CreateNull() : JToken.FromObject(kv.Value, serializer));
                }

                propertyObject.WriteTo(writer);
            }

            public override Dictionary<TKey, TVal>? ReadJson(JsonReader reader, Type objectType, Dictionary<TKey, TVal>? existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                return null;
            }

        }
        // using with:   .Converters = new List<JsonConverter>() { new JsonUtils.SortHashSetConverter<string >( )}
        public class SortHashSetConverter<T> : JsonConverter<HashSet<T>>
        {
            public override void WriteJson(JsonWriter writer, HashSet<T>? value, JsonSerializer serializer)
            {
                // The set is copied to a list and written as a JSON array sorted by the element
                // type's default comparer, so {"b","a"} becomes ["a","b"]. FromObject is called
                // without the outer serializer, so converters configured for the export do not
                // apply to the elements.
                JToken.FromObject(new List<T>(value).OrderBy(x => x).ToList()).WriteTo(writer);
            }

            public override HashSet<T>? ReadJson(JsonReader reader, Type objectType, HashSet<T>? existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                return null;
            }
        }
        /// <summary>
        ///  removes trailing zeros for decimal coveration
        /// </summary>
        public class DecimalConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(decimal) || objectType == typeof(decimal?);
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
            public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
            {
                decimal? v = null;
                var s = "";
                if (value != null)
                {
                    v = value as decimal?;
                    if (v.HasValue)
                    {
                        var str = v.Value.ToString(CultureInfo.InvariantCulture);
                        // Trailing zeros after the decimal point are trimmed, and then the point
                        // itself if nothing follows it. So 1.500 gives "1.5" and 2.000 gives "2",
                        // while 100 has no point and stays "100". The invariant culture keeps the
                        // separator a dot.
                        s = str.Contains(".") ? str.TrimEnd('0').TrimEnd('.') : str;
                    }
                }

                // The result is written as a JSON string, not a number, so 1.5 appears as "1.5"; a
                // null value writes an empty string.
                JToken.FromObject(s).WriteTo(writer);
            }
        }

        public class EmptyStringToNullConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(string);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A value whose text is empty is written as JSON null; every other value is
                // written unchanged.
                if (value.ToString() == "")
                    writer.WriteNull();
                else
                    writer.WriteValue(value);
            }
        }
        
        
        public class IPAddressConverter : JsonConverter
        {
            
            public override bool CanConvert(Type objectType)
            {
                // IsAssignableFrom lets this converter also handle types derived from IPAddress.
                return typeof(IPAddress).IsAssignableFrom(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A null token reads back as null. Any other token is cast to string and parsed,
                // so a malformed address makes IPAddress.Parse throw a FormatException.
                return reader.TokenType == JsonToken.Null ? null : IPAddress.Parse((string)reader.Value);
            }
        }
        
        #endregion
        #endregion


        /// <summary>
        /// safely deserializes a  file containing a list of entities from a json file
        /// </summary>
        public static T ReadFromFile<T>(string filename)
        {
            using (StreamReader sr = File.OpenText(filename))
            {
                JsonSerializer serializer = new JsonSerializer();
                // A default JsonSerializer is used, so none of the export converters or resolver
                // settings take part when reading. The reader is disposed when the using block
                // ends, including when deserialization throws.
                return (T)serializer.Deserialize(sr, typeof(T));
            }
        }

        #region --------------------  deserialize and flattened to a dictionary -------------------       
        /// <summary>
        /// Explode a single string or an array of json for property comparing 
        /// </summary>
        public static Dictionary<string, object> DeserializeAndFlattenToSingleDictionary(string json)
        {
            // Input not already enclosed in brackets is wrapped, so a single object and an array
            // of objects follow the same path. For example, {"a":{"b":1}} becomes [{"a":{"b":1}}].
            if (!(json.StartsWith("[") && json.EndsWith("]")))
            {
                json = $"[{json}]";
            }

            var dict = new Dictionary<string, object>();
            var jToken = JToken.Parse(json);
            // All elements share one dictionary and each key starts with the element's array
            // index. The example above yields the single entry 0_a_b = 1, and a second element's
            // keys would start with 1_.
            FillDictionaryFromJToken(dict, jToken, "");
            return dict;
        }

        public static List<Dictionary<string, object>> DeserializeAndFlattenToListOfDictionaries(string json)
        {
            if (!(json.StartsWith("[") && json.EndsWith("]")))
            {
                json = $"[{json}]";
            }

            var result = new List<Dictionary<string, object>>();
            var jToken = JToken.Parse(json);

            // Each top-level element is flattened from an empty prefix into its own dictionary. So
            // {"a":{"b":1}} yields one dictionary with key a_b, and a bare scalar such as 5 yields
            // a dictionary with the empty string as its key.
            foreach (var child in jToken.Children())
            {
                var dict = new Dictionary<string, object>();
                FillDictionaryFromJToken(dict, child, "");
                result.Add(dict);
            }


            return result;
        }

        /// <summary>
        /// Walks the token depth first, adding one entry per leaf value keyed by its path; empty
        /// objects and arrays add nothing. Dictionary.Add throws ArgumentException when two paths
        /// join to the same key, for example a property named a_b next to an object a that holds b.
        /// </summary>
        private static void FillDictionaryFromJToken(Dictionary<string, object> dict, JToken token, string prefix)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    foreach (var prop in token.Children<JProperty>())
                    {
                        FillDictionaryFromJToken(dict, prop.Value, Join(prefix, prop.Name));
                    }

                    break;

                case JTokenType.Array:
                    int index = 0;
                    foreach (var value in token.Children())
                    {
                        // Array elements are keyed by their zero-based position, so {"x":[7,8]}
                        // gives x_0 = 7 and x_1 = 8.
                        FillDictionaryFromJToken(dict, value, Join(prefix, index.ToString()));
                        index++;
                    }

                    break;

                default:
                    // Every other token type is treated as a leaf and stored as its raw CLR value,
                    // for example a long for an integer and null for JSON null.
                    dict.Add(prefix, ((JValue)token).Value);
                    break;
            }
        }

        /// <summary>
        /// The underscore separator is skipped while the prefix is empty, so the first segment has
        /// no leading underscore.
        /// </summary>
        private static string Join(string prefix, string name)
        {
            return (string.IsNullOrEmpty(prefix) ? name : prefix + "_" + name);
        }
        #endregion

        #region --------------------  JSON compare procedures   -------------------            
        /// <summary>
        /// If either string is null the result is null, the same as when there are no differences.
        /// Otherwise both strings are parsed, and invalid JSON makes JToken.Parse throw.
        /// </summary>
        public static JToken? CompareJsons(string leftJObjectString, string rightJObjectString) => 
            (leftJObjectString != null && rightJObjectString != null) 
                ? CompareJsons(JToken.Parse(leftJObjectString), JToken.Parse(rightJObjectString))
                : null;

        public static JToken? CompareJsons(JToken left, JToken right)
        {
            if (JToken.DeepEquals(left, right))
                return null; // No differences

            // For two objects, a property only on the left is marked null, a property only on the
            // right carries its right value, and a shared property carries its nested difference.
            // For example, left {"a":1,"b":2} and right {"a":1,"c":3} give {"b":null,"c":3}.
            if (left.Type == JTokenType.Object && right.Type == JTokenType.Object)
            {
                JObject diff = new JObject();
                var leftObj = (JObject)left;
                var rightObj = (JObject)right;

                foreach (var leftProperty in leftObj.Properties())
                {
                    if (!rightObj.TryGetValue(leftProperty.Name, out JToken? rightValue))
                    {
                        // Property exists in left but missing in right -> Mark as null in diff
                        diff[leftProperty.Name] = JValue.CreateNull();
                    }
                    else
                    {
                        // Recursively check differences
                        JToken? childDiff = CompareJsons(leftProperty.Value, rightValue);
                        if (childDiff != null)
                        {
                            diff[leftProperty.Name] = childDiff;
                        }
                    }
                }

                // A second pass is needed because the first loop visits only left property names
                // and cannot see additions on the right.
                foreach (var rightProperty in rightObj.Properties())
                {
                    if (!leftObj.ContainsKey(rightProperty.Name))
                    {
                        // Property exists in right but missing in left -> Add to diff
                        diff[rightProperty.Name] = rightProperty.Value;
                    }
                }

                return diff.HasValues ? diff : null; // Return only if there are differences
            }
            else if (left.Type == JTokenType.Array && right.Type == JTokenType.Array)
            {
                var leftArray = (JArray)left;
                var rightArray = (JArray)right;
                // Arrays are compared position by position up to the longer length. Extra right
                // items are added as they are, positions missing on the right are added as null,
                // and shared positions add their nested diff only when they differ. Equal
                // positions add nothing, so an index in the result need not match an index in the
                // inputs: [1,2,3] against [1,5] gives [5,null].
                int maxLength = Math.Max(leftArray.Count, rightArray.Count);

                JArray diffArray = new JArray();

                for (int i = 0; i < maxLength; i++)
                {
                    if (i >= leftArray.Count)
                    {
                        diffArray.Add(rightArray[i]); // Added item in right
                    }
                    else if (i >= rightArray.Count)
                    {
                        diffArray.Add(JValue.CreateNull()); // Removed item in right
                    }
                    else
                    {
                        JToken? childDiff = CompareJsons(leftArray[i], rightArray[i]);
                        if (childDiff != null)
                        {
                            diffArray.Add(childDiff);
                        }
                    }
                }

                return diffArray; // Return array of differences
            }
            else
            {
                // Any pair that is not two objects or two arrays, including a type change such as
                // an object against a number, is reported as the right token itself.
                return right; // Value changed (return new value in right)
            }
        }
        #endregion

    }
}
