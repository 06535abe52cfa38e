/*
 * Keeps the Mails collection in step with the current client's mailbox. ActivateAsync also runs on
 * every account change: it re-attaches to the current client and replaces the list with the
 * server's mails, newest first. The MailReceived event inserts new mail at the top unless its id
 * is already listed. Open shows a mail in an email window and swaps its list entry for a copy
 * marked read. DeleteAsync removes the entry only when the server reports success.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Notifications.Mails;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Views;

namespace GARVARIA.UI.ViewModels;

/// <summary>The Mailbox tab's model: the client's mails, newest first; new mail arrives live.</summary>
public partial class MailboxViewModel : ObservableObject
{
    private BriveTraClient? _client;

    public MailboxViewModel()
    {
        ManagerEventBus.Instance.AccountChanged += async (_, _) => await ActivateAsync();
    }

    public ObservableCollection<Mail> Mails { get; } = new();

    [ObservableProperty] private Mail? _selectedMail;

    /// <summary>Loads the mailbox of the logged-in user.</summary>
    public async Task ActivateAsync()
    {
        if (AttachClient() is not { IsAuthenticated: true } client) return;
        try
        {
            var mails = await client.Notifications.Mails.GetAllMailsAsync();
            // An unsuccessful or empty response leaves the current list untouched.
            if (!mails.Success || mails.Data == null) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Mails.Clear();
                foreach (var mail in mails.Data.OrderByDescending(m => m.DateTime)) Mails.Add(mail);
            });
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.Error, $"Mails could not be loaded: {ex.Message}");
        }
    }

    /// <summary>Opens the mail in the email window, which reads it (and so marks it read).</summary>
    [RelayCommand]
    private void Open(Mail? mail)
    {
        // Both commands fall back to the selected mail when called without a parameter.
        mail ??= SelectedMail;
        if (mail == null) return;
        new EmailWindow(mail.Id).ShowPinnedToMain();
        var index = Mails.IndexOf(mail);
        // The entry is replaced with a read copy rather than edited in place, so the collection
        // raises a replace notification for that row.
        if (index >= 0)
            Mails[index] = new Mail { Id = mail.Id, From = mail.From, To = mail.To, Subject = mail.Subject, Body = mail.Body, DateTime = mail.DateTime, IsRead = true };
    }

    [RelayCommand]
    private async Task DeleteAsync(Mail? mail)
    {
        mail ??= SelectedMail;
        if (mail == null || AttachClient() is not { } client) return;
        var deleted = await client.Notifications.Mails.DeleteMailAsync(mail.Id);
        // A failed delete keeps the entry and logs the server's message as a warning.
        if (deleted.Success) Mails.Remove(mail);
        else Journal.Add(JournalSource.Warning, deleted.Message);
    }

    private void OnMailReceived(object? sender, Mail mail) => Dispatcher.UIThread.Post(() =>
    {
        // The check runs on the UI thread against the ids already shown, so a mail that arrives
        // twice, or that a full load already added, is not listed twice.
        if (Mails.All(m => m.Id != mail.Id)) Mails.Insert(0, mail);
    });

    /// <summary>Follows the program's current client: a login to another account builds a new one.</summary>
    private BriveTraClient? AttachClient()
    {
        var client = BriveTraClientService.Instance.Client;
        if (ReferenceEquals(client, _client))
            return client;
        if (_client != null) _client.Notifications.MailReceived -= OnMailReceived;
        _client = client;
        if (client != null) client.Notifications.MailReceived += OnMailReceived;
        return client;
    }
}
