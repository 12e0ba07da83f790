/*
 * Lets JSON integers arrive as numbers, numeric strings, empty strings or null without failing
 * deserialisation, in nullable and non-nullable forms, and defines the reply that carries a user
 * id, latest version and playback flags.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GeekMovies.Models;

/// <summary>
/// Reads an int? leniently: null, an empty string, a non-numeric string or any token that is
/// neither string nor number gives null; writing emits either null or a plain number.
/// </summary>
public class FlexibleNullableIntConverter : JsonConverter<int?>
{
    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        
        if (reader.TokenType == JsonTokenType.String)
        {
            var stringValue = reader.GetString();
            if (string.IsNullOrEmpty(stringValue))
                return null;
            
            // "42" gives 42, while "4.5" or "abc" fail TryParse and give null.
            if (int.TryParse(stringValue, out int result))
                return result;
            
            return null;
        }

        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt32 throws for a number with a fraction or outside the Int32 range, so only
            // string tokens get the forgiving treatment.
            return reader.GetInt32();
        }
        
        return null;
    }

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value.HasValue)
            writer.WriteNumberValue(value.Value);
        else
            writer.WriteNullValue();
    }
}

/// <summary>
/// The same rules as FlexibleNullableIntConverter for non-nullable ints: empty, non-numeric or null
/// values become 0.
/// </summary>
public class FlexibleIntConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return int.TryParse(reader.GetString(), out int result) ? result : 0;

        if (reader.TokenType == JsonTokenType.Number)
            return reader.GetInt32();

        return 0;
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}

public class AppVersionCheckResult
{
    [JsonPropertyName("userId")]
    public int UserId { get; set; }

    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("isUpdateRequired")]
    public bool IsUpdateRequired { get; set; }

    /// <summary>
    /// Defaults to true, so a reply without a "playable" key counts as playable.
    /// </summary>
    [JsonPropertyName("playable")]
    public bool Playable { get; set; } = true;

    [JsonPropertyName("works")]
    public bool Works { get; set; }

    [JsonPropertyName("iframe")]
    public bool Iframe { get; set; }
}
