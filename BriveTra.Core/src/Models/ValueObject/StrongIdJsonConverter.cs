/*
 * Shared System.Text.Json converter for ulong-backed typed ids. Read accepts the id either as a
 * quoted string or as a plain number and hands the ulong to the factory supplied by each subclass.
 * Write always emits the id as a number.
 */
#nullable disable
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using BriveTra.Core.Models.ValueObject;
using System.Buffers.Text;

namespace BriveTra.Core.Models.ValueObject
{
    public class StrongIdJsonConverter<TId> : JsonConverter<TId>
        where TId : struct, IStrongId<TId, ulong>
    {
        private readonly Func<ulong, TId> _factory;
        public StrongIdJsonConverter(Func<ulong, TId> factory) => _factory = factory;

        /// <summary>
        /// For example, the string "42" and the number 42 both give 42. Negative or fractional
        /// numbers fail TryGetUInt64 and fall through to the unexpected-token JsonException, as do
        /// booleans and null.
        /// </summary>
        public override TId Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) =>
            reader.TokenType switch
            {
                JsonTokenType.String => Utf8Parser.TryParse(reader.ValueSpan, out ulong val, out _) ? _factory(val) : throw new JsonException("Cannot parse ID value as ulong"),
                JsonTokenType.Number when reader.TryGetUInt64(out var val) => _factory(val),
                _ => throw new JsonException($"Unexpected token type {reader.TokenType} when parsing StrongId")
            };

        /// <summary>
        /// Always writes a number, so an id that was read from a quoted string is written back
        /// unquoted.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, TId value, JsonSerializerOptions o) => writer.WriteNumberValue(value.Value);
    }
}
