using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using DormeLor.Drivers.Gateway;

namespace DormeLor.Json;

/// <summary>
/// JSON for the REST API, on System.Text.Json. Serialize writes dictionaries as objects, lists as
/// arrays and objects with their public properties and fields under their declared names; NaN and
/// infinities become null. DeserializeObject gives untyped JSON back as Dictionary&lt;string,object&gt;
/// (keys ignore case) / List&lt;object&gt; / string / long / double / bool / null, as
/// <see cref="GatewayJson.ToPlain"/> does; typed objects match property names ignoring case.
/// Empty or invalid text gives default(T).
/// </summary>
public static class SimpleJson
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        IncludeFields = true,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        Converters = { new FiniteDouble(), new FiniteSingle() }
    };

    public static string Serialize(object obj)
    {
        return JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Options);
    }

    public static T DeserializeObject<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return default(T);
        try
        {
            Type t = typeof(T);
            if (t == typeof(object) || t == typeof(Dictionary<string, object>) || t == typeof(List<object>))
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                    return GatewayJson.ToPlain(doc.RootElement) is T plain ? plain : default(T);
            }
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (Exception)
        {
            return default(T);
        }
    }

    /// <summary>Writes NaN and infinities as null, which plain JSON cannot carry as numbers.</summary>
    private sealed class FiniteDouble : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.String
                ? double.Parse(reader.GetString(), System.Globalization.CultureInfo.InvariantCulture)
                : reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            if (double.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteNullValue();
        }
    }

    private sealed class FiniteSingle : JsonConverter<float>
    {
        public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.String
                ? float.Parse(reader.GetString(), System.Globalization.CultureInfo.InvariantCulture)
                : reader.GetSingle();

        public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
        {
            if (float.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteNullValue();
        }
    }
}
