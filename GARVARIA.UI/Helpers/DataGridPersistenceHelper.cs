/*
 * Saves column widths of one DataGrid to a JSON file under the user's application-data folder, one
 * file per grid name. InitializeAsync restores saved widths and CleanupAsync writes the current
 * ones. Any exception in either step is swallowed, leaving widths unchanged.
 */
using Avalonia.Controls;
using System.IO;
using System.Text.Json;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// 数据网格设置持久化助手类
/// </summary>
public class DataGridPersistenceHelper
{
    private readonly DataGrid _dataGrid;
    private readonly string _gridName;
    private readonly string _settingsPath;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="dataGrid">数据网格控件</param>
    /// <param name="gridName">网格名称，用于保存设置文件名</param>
    public DataGridPersistenceHelper(DataGrid dataGrid, string gridName)
    {
        _dataGrid = dataGrid ?? throw new ArgumentNullException(nameof(dataGrid));
        _gridName = gridName ?? throw new ArgumentNullException(nameof(gridName));
        // The folder is created in the constructor; the grid name is used directly as the file
        // name, so helpers with the same name share one file.
        string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder, "GridSettings");
        Directory.CreateDirectory(appDataPath);
        _settingsPath = Path.Combine(appDataPath, $"{_gridName}.json");
    }
            
    /// <summary>
    /// 初始化数据网格设置
    /// </summary>
    public async Task InitializeAsync()
            {
                // An unreadable or malformed file leaves the grid's existing widths in place.
                try
                {
                    await LoadSettingsAsync();
                }
#pragma warning disable CS0168
        catch (Exception ex)
#pragma warning restore CS0168
        {
            // 加载设置失败时使用默认设置
                }
            }
            
    /// <summary>
    /// 清理资源并保存设置
    /// </summary>
    public async Task CleanupAsync()
    {
        try
        {
            await SaveSettingsAsync();
        }
#pragma warning disable CS0168
        catch (Exception ex)
#pragma warning restore CS0168
        {
            // 保存设置失败时忽略
        }
    }
            
            /// <summary>
            /// 加载保存的数据网格设置
            /// </summary>
            private async Task LoadSettingsAsync()
            {
                // No file yet means nothing has been saved for this grid.
                if (!File.Exists(_settingsPath))
                    return;

        var json = await File.ReadAllTextAsync(_settingsPath);
        var settings = JsonSerializer.Deserialize<DataGridSettings>(json);
        
        if (settings?.Columns == null)
            return;

        foreach (var columnSetting in settings.Columns)
        {
            // Columns are matched by header text and the first match wins. Saved widths of 0 or
            // less, such as those of columns never laid out, are skipped.
            var column = _dataGrid.Columns.FirstOrDefault(c => c.Header?.ToString() == columnSetting.Header);
            if (column != null && columnSetting.Width > 0)
            {
                // Restored widths are always pixel widths, whatever unit the column had before.
                column.Width = new DataGridLength(columnSetting.Width, DataGridLengthUnitType.Pixel);
            }
        }
    }
            
    /// <summary>
    /// 保存当前数据网格设置
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        // The rendered ActualWidth is saved, not the Width setting; a null header is stored as an
        // empty string.
        var settings = new DataGridSettings
        {
            Columns = _dataGrid.Columns.Select(c => new ColumnSettings
            {
                Header = c.Header?.ToString() ?? string.Empty,
                Width = c.ActualWidth
            }).ToList()
        };

        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        var json = JsonSerializer.Serialize(settings, options);
        await File.WriteAllTextAsync(_settingsPath, json);
    }

    /// <summary>
    /// 数据网格设置类
    /// </summary>
    private class DataGridSettings
    {
        public List<ColumnSettings> Columns { get; set; }
    }

    /// <summary>
    /// 列设置类
    /// </summary>
    private class ColumnSettings
    {
        public string Header { get; set; } = string.Empty;
        public double Width { get; set; }
    }
}
