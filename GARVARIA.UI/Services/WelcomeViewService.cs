using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.Controls;

namespace GARVARIA.UI.Services;

/// <summary>Shows the welcome view in the chart area when no chart is open.</summary>
public sealed class WelcomeViewService
{
    public static WelcomeViewService Instance { get; } = new();

    private MdiHost? _host;
    private Control? _welcome;

    /// <summary>Puts the welcome view into the host; it shows whenever the host has no chart window.</summary>
    public void Attach(GARVARIA.UI.Controls.MdiHost host)
    {
        if (ReferenceEquals(_host, host)) return;
        if (_host != null && _welcome != null) _host.Children.Remove(_welcome);
        _host = host;
        _welcome = new TextBlock
        {
            Text = "No chart is open.\nDouble-click a symbol in Market Watch to open its chart.",
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, ZIndex = -1
        };
        host.Children.Insert(0, _welcome);
        host.Children.CollectionChanged += (_, _) => ShowWelcome();
        ShowWelcome();
    }

    public void ShowWelcome()
    {
        if (_host != null && _welcome != null)
            _welcome.IsVisible = !_host.Children.OfType<MdiWindow>().Any();
    }
}
