using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GalviVo.Core.Ide
{
    /// <summary>Small JSON payloads written in field order, e.g. a tool's <c>{"error": "…"}</c>.</summary>
    public static class Json
    {
        /// <summary>Relaxed escaping keeps quotes and apostrophes readable in messages the model reads.</summary>
        private static readonly JsonWriterOptions WriterOptions = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>A JSON object holding the fields in the order given; a null value is written as null.</summary>
        public static string Object(params (string Name, object Value)[] fields)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, WriterOptions))
            {
                writer.WriteStartObject();
                foreach (var (name, value) in fields)
                {
                    writer.WritePropertyName(name);
                    JsonSerializer.Serialize(writer, value, value?.GetType() ?? typeof(object), SerializerOptions);
                }
                writer.WriteEndObject();
            }
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
