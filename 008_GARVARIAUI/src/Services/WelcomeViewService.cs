namespace GARVARIA.UI.Services;

/// <summary>Shows the welcome view in the chart area when no chart is open.</summary>
public sealed class WelcomeViewService
{
    public static WelcomeViewService Instance { get; } = new();

    public void Attach(GARVARIA.UI.Controls.MdiHost host) { }

    public void ShowWelcome() { }
}
