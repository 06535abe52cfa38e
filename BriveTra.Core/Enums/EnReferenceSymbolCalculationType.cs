namespace BriveTra.Core.Enums;

/// <summary>
/// How a reference symbol's price converts into the account currency: CURRENCIES multiplies, SYMBOLS divides.
/// </summary>
public enum EnReferenceSymbolCalculationType
{
    CURRENCIES = 1,
    SYMBOLS = 2,
}
