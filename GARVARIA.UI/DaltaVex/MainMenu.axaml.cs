/*
 * Fills the Notebook menu with an entry for each .ipynb file found anywhere under the configured
 * application data folder, and opens a clicked notebook with Jupyter. After construction a host
 * calls SetupMenuItems, which runs PopulateNotebooks. That scan builds entries through
 * CreateNotebookMenuItem, and each entry stores its file path in Tag for OnNotebookClick to read
 * back on click. A launch first runs the jupyter executable directly and falls back to cmd /c only
 * for paths without cmd metacharacters. SetupEditMenu stores a StrategyManager in a field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DaltaVex.Services;

namespace DaltaVex
{
    public partial class MainMenu : UserControl
    {
        // Characters that cmd.exe would interpret inside a command line
        private static readonly char[] CmdMetaCharacters = { '&', '|', '<', '>', '^', '%', '"', '!' };

        // StrategyManager instance created for the Strategy Editor
        private StrategyManager? _strategyManager;

        public MainMenu()
        {
            // Loads the XAML tree; FindControl in PopulateNotebooks can only find NotebookItem
            // after this has run.
            InitializeComponent();
        }

        /// <summary>
        /// PopulateNotebooks only appends items and never clears them, so a second call adds a
        /// second copy of every entry.
        /// </summary>
        public void SetupMenuItems(IConfigurationService configService)
        {
            // Populate Research sub-menu with available Jupyter notebooks
            PopulateNotebooks(configService);
        }

        public void SetupEditMenu(StrategyManager strategyManager)
        {
            _strategyManager = strategyManager;
        }

        private void PopulateNotebooks(IConfigurationService configService)
        {
            // With no NotebookItem in the XAML, the method returns quietly and no menu changes are
            // made.
            var notebookItem = this.FindControl<MenuItem>("NotebookItem");
            if (notebookItem == null) return;

            try
            {
                // The whole AppDataPath tree is searched, not a dedicated notebooks subfolder.
                var notebooksDir = configService.AppDataPath;
                if (Directory.Exists(notebooksDir))
                {
                    // Find all .ipynb files recursively
                    var notebooks = Directory.GetFiles(notebooksDir, "*.ipynb", SearchOption.AllDirectories);

                    // An existing but empty folder only disables the menu; unlike a missing
                    // folder, no placeholder entry is added.
                    if (notebooks.Length == 0)
                    {
                        notebookItem.IsEnabled = false;
                        return;
                    }

                    // Group notebooks by folder (platform)
                    var groupedNotebooks = notebooks
                        .Select(n => new
                        {
                            FilePath = n,
                            Platform = Path.GetFileName(Path.GetDirectoryName(n)) ?? "General",
                            FileName = Path.GetFileName(n)
                        })
                        .OrderBy(x => x.Platform)
                        .ThenBy(x => x.FileName)
                        .ToList();

                    // Check if all notebooks are in the same folder
                    var uniquePlatforms = groupedNotebooks.Select(n => n.Platform).Distinct().ToArray();
                    // Platform is the name of each file's immediate parent folder, so files in
                    // Data/A and Data/B give two platforms and two submenus. Files directly in
                    // Data take the name "Data" itself. With one distinct name or fewer the list
                    // stays flat.
                    if (uniquePlatforms.Length <= 1)
                    {
                        // All notebooks in same folder, add directly to Notebook menu
                        foreach (var notebook in groupedNotebooks)
                        {
                            var menuItem = CreateNotebookMenuItem(notebook.FilePath);
                            notebookItem.Items.Add(menuItem);
                        }
                    }
                    else
                    {
                        // Multiple platforms, group by platform with submenus
                        foreach (var platformGroup in groupedNotebooks.GroupBy(n => n.Platform))
                        {
                            // Create platform submenu
                            var platformMenu = new MenuItem
                            {
                                Header = $"_{platformGroup.Key}",
                                Background = Brush.Parse("#252526"),
                                Foreground = Brush.Parse("#CCCCCC")
                            };

                            // Add notebooks to platform submenu
                            foreach (var notebook in platformGroup.OrderBy(n => n.FileName))
                            {
                                // Items are already sorted by platform then file name, so this
                                // inner sort keeps that order within each submenu.
                                var menuItem = CreateNotebookMenuItem(notebook.FilePath, indent: true);
                                platformMenu.Items.Add(menuItem);
                            }

                            // The submenu header gets a leading "_" like notebook entries do, but
                            // underscores inside the folder name are left as they are.
                            notebookItem.Items.Add(platformMenu);
                        }
                    }
                }
                else
                {
                    // Notebooks directory doesn't exist
                    notebookItem.IsEnabled = false;
                    // A disabled parent plus a disabled placeholder child, so the user sees why
                    // nothing can be opened.
                    var noNotebooksItem = new MenuItem
                    {
                        Header = "No notebooks found",
                        Background = Brush.Parse("#252526"),
                        Foreground = Brush.Parse("#CCCCCC"),
                        IsEnabled = false
                    };
                    notebookItem.Items.Add(noNotebooksItem);
                }
            }
            catch (Exception ex)
            {
                // Any entries added before the exception stay in the menu; the placeholder is
                // appended after them and the parent is disabled.
                Debug.WriteLine($"Error populating notebooks: {ex.Message}");
                notebookItem.IsEnabled = false;
                var errorItem = new MenuItem
                {
                    Header = "Error loading notebooks",
                    Background = Brush.Parse("#252526"),
                    Foreground = Brush.Parse("#CCCCCC"),
                    IsEnabled = false
                };
                notebookItem.Items.Add(errorItem);
            }
        }

        private MenuItem CreateNotebookMenuItem(string filePath, bool indent = false)
        {
            // Example: "C:\Data\A\rsi_backtest.ipynb" gives "rsi_backtest", then "rsi backtest"
            // after replacing underscores and trimming.
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var header = fileName.Replace("_", " ").Trim();

            // Add indentation for platform submenu items
            if (indent)
            {
                // Spaces are added after trimming, so a submenu entry reads "   rsi backtest"
                // before the "_" prefix is put in front.
                header = $"   {header}";
            }

            // The leading "_" is Avalonia's access-key marker. The full path goes into Tag so the
            // click handler needs no lookup table.
            var menuItem = new MenuItem
            {
                Header = $"_{header}",
                Background = Brush.Parse("#252526"),
                Foreground = Brush.Parse("#CCCCCC"),
                Tag = filePath
            };

            // The lambda captures this menuItem, so each entry launches its own Tag path, read at
            // click time.
            menuItem.Click += (s, e) => OnNotebookClick(menuItem);
            return menuItem;
        }

        private void OnNotebookClick(MenuItem menuItem)
        {
            var filePath = menuItem.Tag as string;
            // Rechecked at click time because the file may have been moved or deleted after the
            // menu was built; a missing file is only logged.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Debug.WriteLine($"Notebook file not found: {filePath}");
                return;
            }

            // ArgumentList passes "notebook" and the path as two separate arguments, so spaces in
            // the path need no manual quoting.
            try
            {
                // Launch Jupyter notebook
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "jupyter",
                        ArgumentList = { "notebook", filePath },
                        UseShellExecute = true,
                        CreateNoWindow = false
                    }
                };

                process.Start();
                Debug.WriteLine($"Launched Jupyter notebook: {filePath}");
            }
            catch (Exception ex)
            {
                // Any failure of the direct start, for example jupyter not being resolvable, leads
                // to a second attempt through cmd.
                Debug.WriteLine($"Error launching Jupyter notebook: {ex.Message}");

                // Try alternative way to launch Jupyter
                try
                {
                    // Here the path is spliced into a single cmd command line inside quotes, where
                    // each of these characters would be interpreted by cmd. Paths that contain any
                    // of them are logged and not launched.
                    if (filePath.IndexOfAny(CmdMetaCharacters) >= 0)
                    {
                        Debug.WriteLine($"Notebook path cannot be passed to cmd safely: {filePath}");
                        return;
                    }

                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "cmd",
                            Arguments = $"/c jupyter notebook \"{filePath}\"",
                            UseShellExecute = true,
                            CreateNoWindow = false
                        }
                    };

                    process.Start();
                    Debug.WriteLine($"Launched Jupyter notebook via cmd: {filePath}");
                }
                catch (Exception ex2)
                {
                    // If both attempts fail, nothing is shown to the user; the only trace is the
                    // debug output.
                    Debug.WriteLine($"Error launching Jupyter notebook via cmd: {ex2.Message}");
                }
            }
        }
    }
}
