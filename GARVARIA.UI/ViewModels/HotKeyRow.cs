namespace GARVARIA.UI.ViewModels;

/// <summary>One row of the Hot Keys window: two shortcut/action pairs side by side.</summary>
public sealed record HotKeyRow(string PrimaryKey, string PrimaryAction, string SecondaryKey, string SecondaryAction);
