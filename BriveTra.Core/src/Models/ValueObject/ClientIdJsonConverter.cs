/*
 * Binds the shared id converter to ClientId through a factory that builds ClientId from the parsed
 * ulong.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.ValueObject
{
    public sealed class ClientIdJsonConverter : StrongIdJsonConverter<ClientId> { public ClientIdJsonConverter() : base(v => new(v)) { } }
}
