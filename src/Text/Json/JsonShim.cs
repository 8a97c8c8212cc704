/*
 * Maps System.Text.Json-style calls onto Newtonsoft.Json. JsonSerializerOptions builds fresh
 * JsonSerializerSettings on every call, and JsonSerializer sends strings and UTF-8 bytes through
 * JsonConvert. JsonDocument and JsonElement wrap a parsed JToken tree for read-only navigation.
 * Parse errors and some deserialize errors are rethrown as this namespace's JsonException, with
 * the Newtonsoft exception kept as the inner one. Because options are read at each call, a change
 * to WriteIndented shows up on the next call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Text.Json
{
    /// <summary>
    /// Runs on Newtonsoft.Json with System.Text.Json spellings, so JSON code
    /// written for STJ changes nothing but its usings. It isn't a clone of STJ -
    /// it covers the calls the program makes.
    /// </summary>
    public sealed class JsonSerializerOptions
    {
        public bool PropertyNameCaseInsensitive { get; set; } = true;

        /// <summary>
        /// Used wherever a caller passes null options: General naming and no indentation.
        /// </summary>
        internal static readonly JsonSerializerOptions Default = new JsonSerializerOptions();
        internal static readonly JsonSerializerOptions WebDefaults =
            new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public JsonSerializerOptions() { }

        public JsonSerializerOptions(JsonSerializerDefaults defaults)
        {
            // Only Web turns on camelCase; General leaves names as written.
            Web = defaults == JsonSerializerDefaults.Web;
        }

        public bool WriteIndented { get; set; }

        internal bool Web { get; }

        /// <summary>
        /// With Web set, a property UserId is written as userId, while a dictionary key UserId
        /// stays UserId.
        /// </summary>
        internal JsonSerializerSettings Settings() => new JsonSerializerSettings
        {
            // Web means camelCase property names (dictionary keys stay as they are); otherwise it's
            // the names as written.
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
                { NamingStrategy = Web ? new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy() : null },
            Formatting = WriteIndented ? Formatting.Indented : Formatting.None,
            NullValueHandling = NullValueHandling.Include,   // STJ writes nulls
            MissingMemberHandling = MissingMemberHandling.Ignore,
            // Date-like strings stay strings instead of being parsed into DateTime.
            DateParseHandling = DateParseHandling.None,
        };
    }

    /// <summary>Web means camelCase property names.</summary>
    public enum JsonSerializerDefaults
    {
        General,
        Web,
    }

    public enum JsonValueKind
    {
        Undefined,
        Object,
        Array,
        String,
        Number,
        True,
        False,
        Null,
    }

    /// <summary>
    /// Thrown by Deserialize and JsonDocument.Parse, with the underlying error kept as
    /// InnerException.
    /// </summary>
    public class JsonException : Exception
    {
        public JsonException() { }
        public JsonException(string message) : base(message) { }
        public JsonException(string message, Exception inner) : base(message, inner) { }
    }

    public static class JsonSerializer
    {
        public static string Serialize<T>(T value, JsonSerializerOptions options = null) =>
            JsonConvert.SerializeObject(value, typeof(T), (options ?? JsonSerializerOptions.Default).Settings());

        public static string Serialize(object value, Type type, JsonSerializerOptions options = null) =>
            JsonConvert.SerializeObject(value, type, (options ?? JsonSerializerOptions.Default).Settings());

        /// <summary>
        /// Encodes the serialized string as UTF-8 with no byte-order mark.
        /// </summary>
        public static byte[] SerializeToUtf8Bytes<T>(T value, JsonSerializerOptions options = null) =>
            new UTF8Encoding(false).GetBytes(Serialize(value, options));

        /// <summary>
        /// Only these three exception kinds are translated; any other exception, such as one thrown
        /// by a target type's own constructor, passes through unchanged.
        /// </summary>
        public static T Deserialize<T>(string json, JsonSerializerOptions options = null)
        {
            try { return JsonConvert.DeserializeObject<T>(json, (options ?? JsonSerializerOptions.Default).Settings()); }
            catch (Newtonsoft.Json.JsonException e) { throw new System.Text.Json.JsonException(e.Message, e); }
            catch (ArgumentException e) { throw new System.Text.Json.JsonException(e.Message, e); }
            catch (FormatException e) { throw new System.Text.Json.JsonException(e.Message, e); }
        }

        /// <summary>
        /// Decodes the bytes to a string first, so the payload is held twice in memory during the
        /// call.
        /// </summary>
        public static T Deserialize<T>(byte[] utf8, JsonSerializerOptions options = null) =>
            Deserialize<T>(new UTF8Encoding(false).GetString(utf8), options);

        /// <summary>
        /// Only Count bytes starting at Offset are decoded; the rest of the underlying array is
        /// ignored.
        /// </summary>
        public static T Deserialize<T>(ArraySegment<byte> utf8, JsonSerializerOptions options = null) =>
            Deserialize<T>(new UTF8Encoding(false).GetString(utf8.Array, utf8.Offset, utf8.Count), options);
    }

    /// <summary>System.Text.Json.JsonDocument, on a Newtonsoft token: parsed from a string, read-only.</summary>
    public sealed class JsonDocument : IDisposable
    {
        private JsonDocument(JToken root) { RootElement = new JsonElement(root); }

        public JsonElement RootElement { get; }

        /// <summary>
        /// DateParseHandling.None keeps date-like strings as String tokens, so GetString returns
        /// the original text rather than a reformatted date.
        /// </summary>
        public static JsonDocument Parse(string json)
        {
            try
            {
                using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
                    return new JsonDocument(JToken.ReadFrom(reader));
            }
            catch (Newtonsoft.Json.JsonException e) { throw new System.Text.Json.JsonException(e.Message, e); }
        }

        /// <summary>
        /// Does nothing; RootElement stays readable after Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public readonly struct JsonProperty
    {
        public JsonProperty(string name, JsonElement value) { Name = name; Value = value; }
        public string Name { get; }
        public JsonElement Value { get; }
    }

    /// <summary>
    /// System.Text.Json.JsonElement, on a Newtonsoft token. A missing token reads
    /// as Undefined; a getter asked for the wrong kind of value throws
    /// InvalidOperationException, though a double may be read from an integer.
    /// </summary>
    public readonly struct JsonElement
    {
        /// <summary>
        /// Null for a property that was not found or for default(JsonElement); ValueKind then
        /// reports Undefined.
        /// </summary>
        private readonly JToken token;

        internal JsonElement(JToken token) { this.token = token; }

        public JsonValueKind ValueKind
        {
            get
            {
                switch (token?.Type)
                {
                    case JTokenType.Object: return JsonValueKind.Object;
                    case JTokenType.Array: return JsonValueKind.Array;
                    case JTokenType.String: return JsonValueKind.String;
                    case JTokenType.Integer: case JTokenType.Float: return JsonValueKind.Number;
                    // Booleans split into True and False by reading the token's value.
                    case JTokenType.Boolean: return token.Value<bool>() ? JsonValueKind.True : JsonValueKind.False;
                    case JTokenType.Null: return JsonValueKind.Null;
                    // Covers a null token and any other JToken type, such as Comment or Date.
                    default: return JsonValueKind.Undefined;
                }
            }
        }

        /// <summary>
        /// Returns the token when it has the requested type. A request for Float also accepts
        /// Integer, so GetDouble works on 3 as well as 3.5, but the reverse is not allowed.
        /// </summary>
        private JToken Need(JTokenType type)
        {
            if (token is null || (token.Type != type && !(type == JTokenType.Float && token.Type == JTokenType.Integer)))
                throw new InvalidOperationException($"The JSON value is {token?.Type.ToString() ?? "missing"}, not {type}.");
            return token;
        }

        public JsonElement GetProperty(string name)
        {
            if (!TryGetProperty(name, out var value))
                throw new KeyNotFoundException($"No JSON property \"{name}\".");
            return value;
        }

        public bool TryGetProperty(string name, out JsonElement value)
        {
            // A non-object element throws from Need rather than returning false; on an object, a
            // missing name gives false and an Undefined value.
            var property = (Need(JTokenType.Object) as JObject)?.Property(name);
            value = new JsonElement(property?.Value);
            return property != null;
        }

        /// <summary>
        /// A JSON null returns null; a missing token or any kind other than string throws.
        /// </summary>
        public string GetString() => token?.Type == JTokenType.Null ? null : (string)Need(JTokenType.String);

        /// <summary>
        /// Reads as long, then narrows with checked, so 3000000000 throws OverflowException instead
        /// of wrapping; 3.0 throws because Need asks for Integer.
        /// </summary>
        public int GetInt32() => checked((int)(long)Need(JTokenType.Integer));

        public long GetInt64() => (long)Need(JTokenType.Integer);

        public double GetDouble() => (double)Need(JTokenType.Float);

        public bool GetBoolean() => (bool)Need(JTokenType.Boolean);

        /// <summary>
        /// The array check happens when the method is called, but the elements are wrapped only as
        /// the sequence is enumerated.
        /// </summary>
        public IEnumerable<JsonElement> EnumerateArray() =>
            Need(JTokenType.Array).Children().Select(t => new JsonElement(t));

        public IEnumerable<JsonProperty> EnumerateObject() =>
            ((JObject)Need(JTokenType.Object)).Properties().Select(p => new JsonProperty(p.Name, new JsonElement(p.Value)));

        public int GetArrayLength() => ((JArray)Need(JTokenType.Array)).Count;

        /// <summary>STJ's ToString gives a string's own text, not its quotes.</summary>
        public override string ToString() => token?.Type == JTokenType.String ? (string)token
            : token?.ToString(Formatting.None) ?? "";
    }
}
