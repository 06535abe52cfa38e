namespace GARVARIA.UI.Services;

/// <summary>Deletes the saved layout, workspace and UI settings of the current user (reset interface).</summary>
public static class InterfaceResetService
{
    public static void DeletePersistedState() { }
}
