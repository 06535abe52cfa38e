using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Services;

/// <summary>The connection state the status bar shows, for code outside the status bar.</summary>
public static partial class StatusBarStateAccessor
{
    /// <summary>True when there is no signed-in client session.</summary>
    public static bool IsDisconnected => BriveTraClientService.Instance.Client is not { IsAuthenticated: true };
}
