/*
 * Loads the news list from the current client when activated. It replaces Items on the UI thread
 * in the server's order and selects the first item if nothing is selected. Nothing happens without
 * an authenticated client or with an unsuccessful response, and exceptions are written to the
 * journal.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using BriveTra.Core.Models.Notifications.News;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>The News tab's model: the broker's news feed, newest first.</summary>
public partial class NewsViewModel : ObservableObject
{
    public ObservableCollection<NewsItem> Items { get; } = new();

    [ObservableProperty] private NewsItem? _selectedItem;

    /// <summary>Loads the news from the client's news service.</summary>
    public async Task ActivateAsync()
    {
        if (BriveTraClientService.Instance.Client is not { IsAuthenticated: true } client) return;
        try
        {
            var news = await client.Notifications.News.GetAllNewsAsync();
            if (!news.Success || news.Data == null) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Items.Clear();
                foreach (var item in news.Data) Items.Add(item);
                // An existing selection is kept, even if that item is no longer in the new list.
                SelectedItem ??= Items.FirstOrDefault();
            });
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.Error, $"News could not be loaded: {ex.Message}");
        }
    }
}
