/*
 * Request data for a new market order. The side is checked against the defined EnSideType members
 * whenever it is assigned.
 */
#nullable disable
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.ValueObject;
using System;
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class NewMarketOrderRequest
    {
        public NewMarketOrderRequest() => Comment = string.Empty;
        /// <summary>
        /// AccountId is set to zero, the same as AccountId.Default, whose IsValid is false.
        /// </summary>
        public NewMarketOrderRequest(EnSideType side, double amount, SymbolId symbolId, string comment = "")
        {
            AccountId = new AccountId(0);
            Side = side;
            Amount = amount;
            SymbolId = symbolId;
            Comment = comment;
        }

        public AccountId AccountId { get; set; }

        private EnSideType _side;
        /// <summary>
        /// Reads and writes the side as a JSON number rather than as a name.
        /// </summary>
        [JsonConverter(typeof(System.Text.Json.Serialization.JsonNumberEnumConverter<EnSideType>))]
        public EnSideType Side
        {
            get => _side;
            // Throws ValidationException for a value that names no member of the enum. The
            // parameterless constructor never calls this setter, so Side then keeps the enum's
            // default value.
            set => _side = Enum.IsDefined(value) ? value : throw new ValidationException("Invalid side type.");
        }

        public double Amount { get; set; }
        public SymbolId SymbolId { get; set; }
        public string Comment { get; set; }
    }
}
