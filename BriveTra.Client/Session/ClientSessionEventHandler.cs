/*
 * Serves as a central hub for session events. Code that receives server messages calls the On…
 * methods, and the rest of the program subscribes to the matching events. Each On… method raises
 * its event only when there are subscribers, and handlers run synchronously on the caller's
 * thread. OrderChanged combines market, pending and SLTP orders into one OrderChangedEventArgs, so
 * a single handler can follow every order change.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;

namespace BriveTra.Client.Session
{
    /// <summary>
    /// The session's events: the client calls the On… methods, the program subscribes to the events.
    /// </summary>
    public class ClientSessionEventHandler
    {
        public event EventHandler<Position>? PositionUpdated;
        public event EventHandler<Position>? PositionClosed;
        /// <summary>
        /// The payload is a named tuple, so handlers read args.EventType and args.Position.
        /// </summary>
        public event EventHandler<(EnEventType EventType, Position Position)>? PositionChanged;
        public event EventHandler<PositionProfitUpdate>? PositionProfitUpdated;
        public event EventHandler<MarketOrder>? OrderExecuted;
        public event EventHandler<MarketOrder>? OrderClosed;
        public event EventHandler<OrderChangedEventArgs>? OrderChanged;
        public event EventHandler<PendingOrder>? PendingOrderCreated;
        public event EventHandler<PendingOrder>? PendingOrderCancelled;
        public event EventHandler<SLTPOrder>? SLTPOrderUpdated;
        public event EventHandler<SLTPOrder>? SLTPOrderDeleted;
        public event EventHandler<MarketTickQuote>? TickReceived;
        public event EventHandler<Alert>? AlertReceived;
        public event EventHandler<Mail>? MailReceived;
        public event EventHandler<AccountSummary>? AccountSummaryUpdated;
        public event EventHandler<AccountHistory>? AccountTransactionReceived;

        /// <summary>
        /// Each method passes this handler as the sender. With no subscribers, the null-conditional
        /// call does nothing.
        /// </summary>
        public void OnPositionUpdated(Position position) => PositionUpdated?.Invoke(this, position);
        public void OnPositionClosed(Position position) => PositionClosed?.Invoke(this, position);
        public void OnPositionChanged(EnEventType eventType, Position position) => PositionChanged?.Invoke(this, (eventType, position));
        public void OnPositionProfitUpdated(PositionProfitUpdate update) => PositionProfitUpdated?.Invoke(this, update);
        public void OnOrderExecuted(MarketOrder order) => OrderExecuted?.Invoke(this, order);
        public void OnOrderClosed(MarketOrder order) => OrderClosed?.Invoke(this, order);

        /// <summary>
        /// All three orders are optional. Callers set the one that matches the event, and handlers
        /// receive null for the others.
        /// </summary>
        public void OnOrderChanged(EnEventType eventType, MarketOrder? order = null, PendingOrder? pendingOrder = null, SLTPOrder? sltpOrder = null)
            => OrderChanged?.Invoke(this, new OrderChangedEventArgs(eventType, order, pendingOrder, sltpOrder));

        public void OnPendingOrderCreated(PendingOrder order) => PendingOrderCreated?.Invoke(this, order);
        public void OnPendingOrderCancelled(PendingOrder order) => PendingOrderCancelled?.Invoke(this, order);
        public void OnSLTPOrderUpdated(SLTPOrder order) => SLTPOrderUpdated?.Invoke(this, order);
        public void OnSLTPOrderDeleted(SLTPOrder order) => SLTPOrderDeleted?.Invoke(this, order);
        public void OnTickReceived(MarketTickQuote tick) => TickReceived?.Invoke(this, tick);
        public void OnAlertReceived(Alert alert) => AlertReceived?.Invoke(this, alert);
        public void OnMailReceived(Mail mail) => MailReceived?.Invoke(this, mail);
        public void OnAccountSummaryUpdated(AccountSummary summary) => AccountSummaryUpdated?.Invoke(this, summary);
        public void OnAccountTransactionReceived(AccountHistory history) => AccountTransactionReceived?.Invoke(this, history);
    }

    /// <summary>
    /// Being a record, two instances with the same event type and order references compare equal.
    /// </summary>
    public sealed record OrderChangedEventArgs(EnEventType EventType, MarketOrder? Order, PendingOrder? PendingOrder, SLTPOrder? SLTPOrder);
}
