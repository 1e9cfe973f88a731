/*
 * Defines the token the data store hands out: a string wrapper compared without regard to case and
 * written to JSON as a plain string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using Galvaza.Shared.Generic;

namespace Galvaza.Shared.Services.DataStore;

[JsonConverter(typeof(DataTokenJsonConverter))]
public readonly struct DataToken : IEquatable<DataToken>
{
    public string Value
    {
        // default(DataToken) never ran the constructor, so its field is null and Value reads as an
        // empty string.
        get => field ?? string.Empty;
        private init;
    }

    private DataToken(string value)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException("Data token value cannot be null or empty.", nameof(value));

        Value = value;
    }

    /// <summary>
    /// Zero or a negative count throws before the random generator is called, and the generator's
    /// result is returned as the token.
    /// </summary>
    public static DataToken Generate(int numberOfBytes)
    {
        if (numberOfBytes <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(numberOfBytes),
                "Number of bytes must be positive.");

        return BigRandomGenerator.RandomBytes(numberOfBytes);
    }

    public static implicit operator string(DataToken token) => token.Value;
    /// <summary>
    /// Goes through the constructor, so converting a null or empty string throws ArgumentException.
    /// </summary>
    public static implicit operator DataToken(string value) => new(value);

    public override string ToString() => Value;

    /// <summary>
    /// Ordinal and ignoring case: tokens "AbC" and "abc" are equal and share a hash code.
    /// </summary>
    public bool Equals(DataToken other) => string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
    public bool Equals(string? other) => string.Equals(Value, other, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is DataToken other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode(StringComparison.OrdinalIgnoreCase);

    public static bool operator ==(DataToken left, DataToken right) => left.Equals(right);
    public static bool operator !=(DataToken left, DataToken right) => !left.Equals(right);
}

public class DataTokenJsonConverter : JsonConverter<DataToken>
{
    public override DataToken Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null becomes a JsonException, and an empty string reaches the implicit conversion
        // and throws ArgumentException.
        return reader.GetString()
               ?? throw new JsonException("Expected string for DataToken");
    }

    public override void Write(Utf8JsonWriter writer, DataToken value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Value);
    }
}
