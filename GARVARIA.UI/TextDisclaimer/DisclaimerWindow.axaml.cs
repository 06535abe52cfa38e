using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GARVARIA.UI.TextDisclaimer;

/// <summary>Shows the risk disclosure or the EULA (Help menu), paragraph by paragraph, as the text providers find it.</summary>
public partial class DisclaimerWindow : Window
{
    public DisclaimerWindow() : this(string.Empty, Array.Empty<string>()) { }

    public DisclaimerWindow(string title, IReadOnlyList<string> paragraphs)
    {
        InitializeComponent();
        Title = title;
        ParagraphList.ItemsSource = paragraphs;
    }

    /// <summary>The risk disclosure, or a notice that none is available.</summary>
    public static DisclaimerWindow ForRiskDisclosure() => new("Risk Disclosure",
        RiskDisclosureText.HasContent
            ? RiskDisclosureText.Paragraphs
            : new[] { "The risk disclosure is currently unavailable." });

    /// <summary>The EULA, or the provider's own notice that it is unavailable.</summary>
    public static DisclaimerWindow ForEula() => new("End User License Agreement", BriveTraEulaText.Paragraphs);

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
