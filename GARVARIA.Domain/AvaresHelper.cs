namespace GARVARIA.Domain;

/// <summary>Builds avares:// addresses of the program's own resources.</summary>
public static class AvaresHelper
{
    public const string AssemblyName = "GARVARIA.UI";

    /// <summary>"Assets/Sounds/x.wav" → "avares://GARVARIA.UI/Assets/Sounds/x.wav".</summary>
    public static string Avares(string relativePath) => $"avares://{AssemblyName}/{relativePath.TrimStart('/')}";
}
