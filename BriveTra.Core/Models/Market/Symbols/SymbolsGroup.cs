/*
 * Named group with an id and an optional parent group id.
 */
namespace BriveTra.Core.Models.Market.Symbols;

public sealed class SymbolsGroup
{
    public ulong Id { get; set; }

    public ulong? ParentId { get; set; }

    public string? Name { get; set; }
}
