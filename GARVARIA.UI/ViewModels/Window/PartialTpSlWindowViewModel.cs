/*
 * Holds a volume, stop loss and take profit for one ticket and sends them to the trading client
 * when Apply runs. The constructor copies the ticket's values and decides whether the ticket is an
 * open position by looking for it among the cached positions. Apply checks the input and
 * permissions. For a position, it updates the SL/TP order already attached to that position or
 * creates one. For a pending order, it resends the order with the new SL/TP. Success logs, plays a
 * sound, refreshes the trade panel and raises CloseRequested; failure shows the message in
 * StatusMessage, the journal and a toast.
 */
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;

namespace GARVARIA.UI.ViewModels.Window;

/// <summary>
/// Partial TP/SL: a stop loss and take profit for part of a position's volume (its SL/TP order closes that part
/// when hit), or the SL/TP of a pending order.
/// </summary>
public partial class PartialTpSlWindowViewModel : ObservableObject
{
    /// <summary>
    /// The client's ticket id, used in every request; the numeric Ticket is only shown in the title
    /// and journal lines.
    /// </summary>
    private readonly TicketId _ticket;

    public PartialTpSlWindowViewModel(TicketId briveTraTicket, long ticket, string symbol, SymbolId symbolId, int digits,
        string type, double lotSize, double price, double? stopLoss, double? takeProfit, double bid, double ask)
    {
        _ticket = briveTraTicket;
        Ticket = ticket;
        Symbol = symbol;
        SymbolId = symbolId;
        Digits = digits;
        Type = type;
        LotSize = lotSize;
        Price = price;
        Bid = bid;
        Ask = ask;
        _volume = (decimal)lotSize;
        // Null, zero and negative levels all count as unset, so a stored 0 shows as an empty box.
        _stopLoss = stopLoss is > 0 ? (decimal)stopLoss.Value : null;
        _takeProfit = takeProfit is > 0 ? (decimal)takeProfit.Value : null;
        // With no client the ticket counts as a position; Apply returns early in that case anyway.
        IsPosition = BriveTraClientService.Instance.Client?.Trading.GetCachedPositions().Any(p => p.Id == briveTraTicket) ?? true;
    }

    public long Ticket { get; }
    public string Symbol { get; }
    public SymbolId SymbolId { get; }
    public int Digits { get; }
    public string Type { get; }
    public double LotSize { get; }
    public double Price { get; }
    public double Bid { get; }
    public double Ask { get; }
    public bool IsPosition { get; }
    public string Title => $"Partial TP/SL – {Symbol} #{Ticket}";
    public string Header => $"{Type} {LotSize:0.##} {Symbol} at {Price.ToString($"F{Digits}")}  (Bid {Bid.ToString($"F{Digits}")} / Ask {Ask.ToString($"F{Digits}")})";

    [ObservableProperty] private decimal? _volume;
    [ObservableProperty] private decimal? _stopLoss;
    [ObservableProperty] private decimal? _takeProfit;
    [ObservableProperty] private string? _statusMessage;

    public event Action? CloseRequested;

    [RelayCommand]
    private async Task Apply()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null) return;
        // The same rule as in the constructor: a level of 0 or below is sent as no level.
        double? sl = StopLoss is > 0 ? (double)StopLoss.Value : null;
        double? tp = TakeProfit is > 0 ? (double)TakeProfit.Value : null;
        // The volume is capped at the ticket's lots, and an empty box gives 0. Example: LotSize
        // 1.0 and Volume 2.5 give 1.0.
        var volume = Math.Min((double)(Volume ?? 0), LotSize);
        if (sl == null && tp == null)
        {
            StatusMessage = "Enter a stop loss or a take profit";
            return;
        }
        // A volume of 0 or less stops here without a message. VolumeGuard is asked only for
        // positions, because a pending order is resent with its full LotSize.
        if (volume <= 0 || (IsPosition && await VolumeGuard.IsInvalidAsync(SymbolId, volume, "Partial TP/SL", true, Symbol)))
            return;
        // A position asks for an SL/TP change with volume 0; a pending order asks for a pending
        // change with its own LotSize.
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId,
                IsPosition ? TradeOperation.ModifySLTP : TradeOperation.ModifyPending, IsPosition ? 0 : LotSize, Symbol))
            return;

        bool ok;
        string? message;
        if (IsPosition)
        {
            // A failed or empty list response leaves existing null, so a new SL/TP order is
            // created instead of updated.
            var existing = (await client.Trading.GetAllSLTPOrdersAsync())?.Data?.FirstOrDefault(o => o.PositionId == _ticket);
            var response = existing != null
                ? await client.Trading.UpdateSLTPOrderAsync(existing.Id, volume, sl, tp)
                : await client.Trading.CreateSLTPOrderAsync(_ticket, volume, sl, tp);
            (ok, message) = (response?.Success == true, response?.Message);
        }
        else
        {
            // The pending order keeps its price and lot size; only SL and TP change, and the
            // edited Volume is not sent.
            var response = await client.Trading.UpdatePendingOrderAsync(_ticket, Price, LotSize, sl, tp);
            (ok, message) = (response?.Success == true, response?.Message);
        }

        if (!ok)
        {
            // Falls back to a fixed text when the response, or its message, is null.
            StatusMessage = message ?? "Partial TP/SL rejected";
            Journal.Add(JournalSource.Error, $"❌ Partial TP/SL {Symbol} #{Ticket}: {StatusMessage}");
            SoundService.Instance.PlaySound(SoundType.Error);
            ToastService.Instance.ShowError(StatusMessage, "Partial TP/SL");
            return;
        }
        Journal.Add(JournalSource.TradePanel, $"✅ Partial TP/SL on {Symbol} #{Ticket}: {volume:0.##} lots, SL {sl?.ToString($"F{Digits}") ?? "-"} TP {tp?.ToString($"F{Digits}") ?? "-"}");
        SoundService.Instance.PlaySound(SoundType.Success);
        // The trade panel refresh is requested before CloseRequested lets the window go.
        PositionLineService.Instance.RequestTradePanelRefresh();
        CloseRequested?.Invoke();
    }
}
