namespace GARVARIA.UI.Views.ToolWindow.Chart.Models
{
    /// <summary>What a legacy PositionLine marks.</summary>
    public enum PositionLineType
    {
        EntryPrice,
        StopLoss,
        TakeProfit,
        PendingOrder
    }
}
