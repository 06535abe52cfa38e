/*
 * Request for one symbol by its id, made for a client.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Symbols;

public class GetSymbolByIdRequest 
{
    public ClientId ClientId { get; set; }
    public SymbolId Id { get; set; }
}
