using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.ViewModels;

/// <summary>The panel finds a pending order by its ticket number, which in this client is the order's id.</summary>
public static class PendingOrderTicketExtensions
{
    extension(PendingOrder order)
    {
        public TicketId TicketNumber => order.Id;
    }
}
