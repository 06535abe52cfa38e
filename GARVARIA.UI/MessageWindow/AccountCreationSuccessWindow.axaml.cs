/*
 * Carries the details of a newly registered account into a dialog that fills its text fields from
 * them once, after the markup is loaded. The window also records whether it was closed through the
 * login handler. Only OnLoginClick sets LoginRequested, so after closing the flag tells the two
 * close paths apart.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GARVARIA.Infrastructure;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;


namespace GARVARIA.UI.MessageWindow
{
    public sealed class RegistrationSuccessData
    {
        public BriveTra.Core.Models.ValueObject.ClientId ClientId { get; init; }
        public BriveTra.Core.Models.ValueObject.AccountId AccountId { get; init; }
        public string FirstName { get; init; } = "";
        public string UserName { get; init; } = "";
        public string Password { get; init; } = "";
        public string InvestorPassword { get; init; } = "";
        public string Email { get; init; } = "";
    }
}

namespace GARVARIA.UI.MessageWindow
{
    /// <summary>Shows the credentials of a newly opened account; "Log in" closes it with LoginRequested set.</summary>
    public partial class AccountCreationSuccessWindow : Window
    {
        /// <summary>
        /// The parameterless constructor delegates with an empty data object, whose string fields
        /// are all empty.
        /// </summary>
        public AccountCreationSuccessWindow() : this(new RegistrationSuccessData()) { }

        public AccountCreationSuccessWindow(RegistrationSuccessData data)
        {
            // InitializeComponent must run first, because it loads the markup that creates the
            // named text blocks assigned below.
            InitializeComponent();
            Data = data;
            FirstNameText.Text = data.FirstName;
            ClientIdText.Text = data.ClientId.Value.ToString();
            AccountIdText.Text = data.AccountId.Value.ToString();
            UserNameText.Text = data.UserName;
            PasswordText.Text = data.Password;
            InvestorPasswordText.Text = data.InvestorPassword;
            EmailText.Text = data.Email;
        }

        public RegistrationSuccessData Data { get; }

        /// <summary>
        /// Stays false unless the login handler ran before the window closed.
        /// </summary>
        public bool LoginRequested { get; private set; }

        private void OnLoginClick(object? sender, RoutedEventArgs e)
        {
            LoginRequested = true;
            Close();
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
    }
}
