/*
 * Binds the shared id converter to SymbolId using its ulong constructor as the factory.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.ValueObject
{
    public sealed class SymbolIdJsonConverter : StrongIdJsonConverter<SymbolId> { public SymbolIdJsonConverter() : base(v => new(v)) { } }
}
