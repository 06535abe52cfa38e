using GARVARIA.Application.Services;
using GARVARIA.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Services;

/// <summary>Deletes the saved layout, workspace and UI settings of the current user (reset interface).</summary>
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

        var uiSettings = App.Services.GetService<UISettingsPersistenceService>();
        uiSettings?.SetClientId(clientId);
        uiSettings?.DeleteAll();
    }
}
