/*
 * Request for one symbol by its name, made for a client.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Symbols;

public class GetSymbolByNameRequest 
{   
    public ClientId ClientId { get; set; }
    public string Name { get; set; }
}
