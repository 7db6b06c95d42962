using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Writes a floating-point number as a JSON number, and NaN, Infinity and -Infinity, which JSON
    /// numbers cannot carry, as those strings; reads both forms back.
    /// </summary>
    public abstract class NamedFloatingPointJsonConverter<T> : JsonConverter<T>
    {
        private static readonly JsonSerializerOptions NamedLiterals = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return JsonSerializer.Deserialize<T>(ref reader, NamedLiterals);
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, NamedLiterals);
        }
    }
}
