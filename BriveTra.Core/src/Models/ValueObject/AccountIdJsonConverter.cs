/*
 * Binds the shared id converter to AccountId by passing a factory that wraps the parsed ulong.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.ValueObject
{
    public sealed class AccountIdJsonConverter : StrongIdJsonConverter<AccountId> { public AccountIdJsonConverter() : base(v => new(v)) { } }
}
