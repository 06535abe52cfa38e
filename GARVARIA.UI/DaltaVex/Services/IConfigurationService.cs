using GARVARIA.Domain.Branding;

namespace DaltaVex.Services;

/// <summary>Where the program keeps its files; the notebooks menu lists the notebooks found there.</summary>
public interface IConfigurationService
{
    string AppDataPath { get; }
}

/// <summary>The program's data folder under the user's application data.</summary>
public sealed class ConfigurationService : IConfigurationService
{
    public string AppDataPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder);
}

/// <summary>The Strategy Editor's manager; the main menu only keeps it.</summary>
public sealed class StrategyManager
{
}
