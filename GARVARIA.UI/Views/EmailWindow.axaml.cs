/*
 * Loads one mail by its id without waiting, then fills in the subject, sender, time and body. A
 * failed response shows its message in the subject field, and so does a thrown exception. With no
 * client, the window stays blank.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views;

/// <summary>Shows one mail of the mailbox; reading it through the client's mail service marks it read.</summary>
public partial class EmailWindow : Window
{
    public EmailWindow(ulong mailId)
    {
        InitializeComponent();
        _ = LoadAsync(mailId);
    }

    private async Task LoadAsync(ulong mailId)
    {
        if (BriveTraClientService.Instance.Client is not { } client) return;
        try
        {
            var read = await client.Notifications.Mails.GetMailAsync(mailId);
            if (!read.Success || read.Data is not { } mail)
            {
                SubjectText.Text = read.Message;
                return;
            }
            Title = mail.Subject ?? "Email";
            SubjectText.Text = mail.Subject;
            FromText.Text = $"From: {mail.From}";
            // The time uses a fixed year-first pattern, independent of the user's culture.
            TimeText.Text = mail.DateTime.ToString("yyyy.MM.dd HH:mm:ss");
            BodyText.Text = mail.Body;
        }
        catch (Exception ex)
        {
            SubjectText.Text = ex.Message;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
