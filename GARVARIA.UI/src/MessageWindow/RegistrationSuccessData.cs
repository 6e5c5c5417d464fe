using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.MessageWindow
{
    /// <summary>
    /// Data model for account details presented to the user on registration success.
    /// </summary>
    public sealed class RegistrationSuccessData
    {
        public ClientId? ClientId { get; init; }
        public AccountId? AccountId { get; init; }
        public string FirstName { get; init; } = "";
        public string UserName { get; init; } = "";
        /// <summary>
        /// Both passwords are held here as plain strings for display after registration.
        /// </summary>
        public string Password { get; init; } = "";
        public string InvestorPassword { get; init; } = "";
        public string Email { get; init; } = "";
    }
}
