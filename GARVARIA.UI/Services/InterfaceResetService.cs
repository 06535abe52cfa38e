using GARVARIA.Application.Services;
using GARVARIA.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Services;

/// <summary>Deletes the saved layout and workspace of the current user (reset interface; the toolbar is reset by its own
/// view model, and the alerts' runtime settings in the UI settings stay).</summary>
public static class InterfaceResetService
{
    public static void DeletePersistedState()
    {
        var clientId = AuthenticationService.Instance.UserId;
        if (string.IsNullOrEmpty(clientId) || App.Services == null) return;

        var dockState = App.Services.GetService<DockStatePersistenceService>();
        dockState?.SetClientId(clientId);
        dockState?.Delete();

        var workspace = App.Services.GetService<WorkspacePersistenceService>();
        workspace?.SetClientId(clientId);
        workspace?.Delete();
    }
}
