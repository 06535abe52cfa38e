using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GARVARIA.Infrastructure;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;


namespace GARVARIA.UI.MessageWindow
{
    /// <summary>
    /// Details displayed after a new account is registered; every string defaults to empty rather
    /// than null.
    /// </summary>
    public sealed class RegistrationSuccessData
    {
        public BriveTra.Core.Models.ValueObject.ClientId ClientId { get; init; }
        public BriveTra.Core.Models.ValueObject.AccountId AccountId { get; init; }
        public string FirstName { get; init; } = "";
        public string UserName { get; init; } = "";
        /// <summary>
        /// The password values are kept here as plain strings.
        /// </summary>
        public string Password { get; init; } = "";
        public string InvestorPassword { get; init; } = "";
        public string Email { get; init; } = "";
    }
}
