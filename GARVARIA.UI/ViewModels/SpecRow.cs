/*
 * A plain data row for a symbol specification view: name, value, icon kind and section, plus
 * optional extra column texts and flags for header or alternate rows.
 */
namespace GARVARIA.UI.ViewModels;

public sealed class SpecRow
{
    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string Section { get; set; } = string.Empty;

    /// <summary>
    /// Only the four core fields are set here; the extra columns start null and the flags start
    /// false.
    /// </summary>
    public SpecRow(string name, string value, SpecIconKind icon = SpecIconKind.Enum, string section = "")
    {
        Name = name;
        Value = value;
        Icon = icon;
        Section = section;
    }

    public SpecIconKind Icon { get; set; }

    public string? Col2 { get; set; }

    public string? Col3 { get; set; }

    public string? Col4 { get; set; }

    public string? Col1Header { get; set; }

    public bool IsSectionHeader { get; set; }

    public bool IsSymbolHeader { get; set; }

    public bool IsColumnHeader { get; set; }

    public bool IsAlternate { get; set; }
}
