/*
 * Reads and writes nullable DateTime values for Newtonsoft.Json and returns only UTC. ReadJson
 * returns null for a JSON null or for blank text. Dates the reader has already parsed are
 * normalised, and other text is matched against four exact patterns. Text that fits none of them
 * is traced and rejected. WriteJson writes UTC text ending in Z, or writes null.
 */
#nullable disable
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Globalization;

namespace BriveTra.Core.Converters
{
    public class CustomDateTimeConverter : JsonConverter<DateTime?>
    {
        /// <summary>
        /// TryParseExact tries these patterns with the invariant culture. The slash patterns put
        /// the day first, so slash text whose second field is above 12 matches none of them and
        /// throws.
        /// </summary>
        private static readonly string[] formats = new[]
        {
            "dd/MM/yyyy HH:mm:ss",
            "d/M/yyyy HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd HH:mm:ss"
        };

        public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // Date tokens already parsed by the reader are taken as they are; text without an
            // offset is taken as UTC.
            if (reader.Value is DateTime readDate)
            {
                // An Unspecified kind is relabelled as UTC without shifting the clock, and a Local
                // kind is converted. Every path through ReadJson therefore returns a value of Utc
                // kind.
                return readDate.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(readDate, DateTimeKind.Utc) : readDate.ToUniversalTime();
            }
            if (reader.Value is DateTimeOffset readOffset)
            {
                return readOffset.UtcDateTime;
            }

            string dateStr = reader.Value?.ToString();
            if (string.IsNullOrWhiteSpace(dateStr))
            {
                return null;
            }

            // Turns a backslash-escaped slash into a plain slash so that the slash patterns can
            // match.
            dateStr = dateStr.Replace("\\/", "/");

            if (DateTimeOffset.TryParseExact(dateStr, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsedDateOffset))
            {
                return parsedDateOffset.UtcDateTime;
            }

            Trace.TraceWarning("Failed to parse date: " + dateStr);
            throw new JsonSerializationException("Invalid date format: " + dateStr);
        }

        public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
        {
            if (value.HasValue)
            {
                // Fractional seconds are dropped. Utc values from ReadJson are written unchanged,
                // while ToUniversalTime treats an Unspecified value as local time.
                writer.WriteValue(value.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteNull();
            }
        }
    }
}
