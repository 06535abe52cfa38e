/*
 * Tags a journal line with its origin: a general kind such as Warning, or a component such as
 * BrokerApi.
 */
namespace GARVARIA.Domain.Journal;

/// <summary>Where a journal line comes from.</summary>
public enum JournalSource
{
    Info,
    Line,
    Warning,
    Error,
    UI,
    Client,
    TradePanel,
    Workspace,
    DataCollector,
    DataValidator,
    IssueDetector,
    BrokerApi,
    IssueResolver,
    TraderApp,
    XappCore,
    TelegramApi
}
