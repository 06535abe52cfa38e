namespace GARVARIA.UI.ViewModels;

/// <summary>The icon in front of a specification row: what kind of value it shows.</summary>
public enum SpecIconKind
{
    Enum,
    Number,
    Text,
    Currency
}
