/*
 * Binds the shared id converter to TicketId by passing a factory that wraps the parsed ulong.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.ValueObject
{
    public sealed class TicketIdJsonConverter : StrongIdJsonConverter<TicketId> { public TicketIdJsonConverter() : base(v => new(v)) { } }
}
