/*
 * Request data for a new pending order: symbol, price, amount, optional stop-loss and take-profit,
 * and comment. The order type is checked against the defined EnPendingType members whenever it is
 * assigned.
 */
#nullable disable
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;
using System;
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.Trading.Orders
{
    public class NewPendingOrderRequest
    {
        public AccountId AccountId { get; set; }
        public SymbolId SymbolId { get; set; }

        private EnPendingType _type;
        [JsonConverter(typeof(System.Text.Json.Serialization.JsonNumberEnumConverter<EnPendingType>))]
        public EnPendingType Type
        {
            get => _type;
            // Throws ValidationException for an undefined EnPendingType value; JSON carries the
            // type as a number.
            set => _type = Enum.IsDefined(value) ? value : throw new BriveTra.Core.Exceptions.ValidationException("Invalid pending order type.");
        }

        public double Price { get; set; }
        public double Amount { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }
        public string Comment { get; set; }
    }
}
