/*
 * Shows the market watch grid's optional columns, provides a grouped "Columns" panel in the grid's
 * context menu for turning them on and off, and watches the grid's scroll viewport. Clicking an
 * option in the panel, or a plain menu item tagged with one, flips its IsChecked and calls
 * RebuildColumns. RebuildColumns queues one background pass that keeps the first grid column and
 * appends a template column for every checked option. Each cell template binds to a MarketSymbol
 * member chosen by the column key. Viewport tracking retries on LayoutUpdated until a ScrollViewer
 * shows up inside the grid, then measures a row height and reports the viewport. After that,
 * scroll changes are debounced by a 50 ms timer before each report.
 */
namespace GARVARIA.UI.Views.ToolWindow
{
    using System;
    using System.Linq;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Threading;
    using Avalonia.VisualTree;
    using GARVARIA.UI.ViewModels;
    using GARVARIA.Infrastructure.Services;
    using GARVARIA.Domain.Models;
    using Avalonia.Controls.Templates;
    using Avalonia.Controls.Metadata;
    using Avalonia.Media;
    using Avalonia.Svg.Skia;
    using Svg.Model;
    
    public partial class MarketWatchView : UserControl
    {
        /// <summary>
        /// Coalesces requests through _rebuildQueued: any call made while a pass is pending returns
        /// at once. Toggling three options before the dispatcher runs therefore gives one rebuild
        /// that reads all three states. Without a view model or grid, nothing is queued.
        /// </summary>
        private void RebuildColumns()
        {
            if (_viewModel == null || MarketWatchDataGrid == null)
            {
                return;
            }

            if (_rebuildQueued)
            {
                return;
            }

            _rebuildQueued = true;

            // Background priority lets pending higher-priority UI work run first. The finally
            // block clears the flag even if building a column throws, so later calls can queue
            // again.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (_viewModel != null)
                    {
                        // The view model's ColumnsChanged is detached for the whole pass and
                        // reattached at its end, so a ColumnsChanged raised while the grid is
                        // being changed does not reach this handler.
                        _viewModel.ColumnsChanged -= RebuildColumns;
                    }

                    // The first grid column is always kept, and every other column is removed and
                    // recreated. ToList copies the columns first, so removing them does not change
                    // the collection being enumerated.
                    var toRemove = MarketWatchDataGrid.Columns.Skip(1).ToList();
                    foreach (var col in toRemove)
                    {
                        MarketWatchDataGrid.Columns.Remove(col);
                    }

                    // Columns are appended in ColumnOptions order, not in the order they were
                    // clicked. If no option is checked, only the first column remains.
                    var activeColumns = _viewModel.ColumnOptions.Where(x => x.IsChecked).ToList();
                    foreach (var column in activeColumns)
                    {
                        MarketWatchDataGrid.Columns.Add(CreateColumn(column.Key, column.Header));
                    }

                    // Runs after the new columns exist, so it sees the columns just created rather
                    // than the discarded ones.
                    UpdateSortIndicators();

                    if (_viewModel != null)
                    {
                        _viewModel.ColumnsChanged += RebuildColumns;
                    }
                }
                finally
                {
                    _rebuildQueued = false;
                }
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Every column gets a star width of 1, so the optional columns share the remaining width
        /// equally. Sorting is enabled only when GetSortMemberPath returns a path; for example,
        /// Source gets null, so CanUserSort is false for that column.
        /// </summary>
        private DataGridTemplateColumn CreateColumn(MarketWatchColumn key, string header)
        {
            var column = new DataGridTemplateColumn
            {
                Header = header,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                SortMemberPath = GetSortMemberPath(key),
                CanUserSort = GetSortMemberPath(key) != null
            };

            // Bid, Ask, High, Low and DailyChange use MakeColoredCell, which formats numbers with
            // Digits and colours them per row. Time is coloured but shows its text as is. Every
            // other listed key is plain grey text bound to the member of the same name, or to
            // SpreadText for Spread. Keys not listed fall to the default arm.
            column.CellTemplate = key switch
            {
                MarketWatchColumn.Bid => MakeColoredCell("Bid", "BidColor"),
                MarketWatchColumn.Ask => MakeColoredCell("Ask", "AskColor"),
                MarketWatchColumn.High => MakeColoredCell("High", "HighColor"),
                MarketWatchColumn.Low => MakeColoredCell("Low", "LowColor"),
                MarketWatchColumn.Time => MakeColoredTextCell("TimeText", "TimeColor"),
                MarketWatchColumn.Volume => MakeTextCell("Volume"),
                MarketWatchColumn.Spread => MakeTextCell("SpreadText"),
                MarketWatchColumn.DailyChange => MakeColoredCell("DailyChangeText", "DailyChangeColor"),
                MarketWatchColumn.Source => MakeTextCell("Source"),
                MarketWatchColumn.TickSize => MakeTextCell("TickSize"),
                MarketWatchColumn.TickValue => MakeTextCell("TickValue"),
                MarketWatchColumn.FaceValue => MakeTextCell("FaceValue"),
                MarketWatchColumn.AccruedInterest => MakeTextCell("AccruedInterest"),
                MarketWatchColumn.InitialMargin => MakeTextCell("InitialMargin"),
                MarketWatchColumn.MaintenanceMargin => MakeTextCell("MaintenanceMargin"),
                MarketWatchColumn.InitialBuyMargin => MakeTextCell("InitialBuyMargin"),
                MarketWatchColumn.InitialSellMargin => MakeTextCell("InitialSellMargin"),
                MarketWatchColumn.LowerLimit => MakeTextCell("LowerLimit"),
                MarketWatchColumn.UpperLimit => MakeTextCell("UpperLimit"),
                MarketWatchColumn.SettlementPrice => MakeTextCell("SettlementPrice"),
                MarketWatchColumn.VolumeHigh => MakeTextCell("VolumeHigh"),
                MarketWatchColumn.VolumeLow => MakeTextCell("VolumeLow"),
                MarketWatchColumn.Deals => MakeTextCell("Deals"),
                MarketWatchColumn.DealsVolume => MakeTextCell("DealsVolume"),
                MarketWatchColumn.Turnover => MakeTextCell("Turnover"),
                MarketWatchColumn.OpenInterest => MakeTextCell("OpenInterest"),
                MarketWatchColumn.BuyOrders => MakeTextCell("BuyOrders"),
                MarketWatchColumn.BuyVolume => MakeTextCell("BuyVolume"),
                MarketWatchColumn.SellOrders => MakeTextCell("SellOrders"),
                MarketWatchColumn.SellVolume => MakeTextCell("SellVolume"),
                MarketWatchColumn.OpenPrice => MakeTextCell("OpenPrice"),
                MarketWatchColumn.ClosePrice => MakeTextCell("ClosePrice"),
                MarketWatchColumn.AverageWeightedPrice => MakeTextCell("AverageWeightedPrice"),
                MarketWatchColumn.Volatility => MakeTextCell("Volatility"),
                MarketWatchColumn.TheoreticalPrice => MakeTextCell("TheoreticalPrice"),
                MarketWatchColumn.Delta => MakeTextCell("Delta"),
                MarketWatchColumn.Theta => MakeTextCell("Theta"),
                MarketWatchColumn.Gamma => MakeTextCell("Gamma"),
                MarketWatchColumn.Vega => MakeTextCell("Vega"),
                MarketWatchColumn.Rho => MakeTextCell("Rho"),
                MarketWatchColumn.Omega => MakeTextCell("Omega"),
                MarketWatchColumn.Sensitivity => MakeTextCell("Sensitivity"),
                _ => MakeTextCell("")
            };

            return column;
        }

        /// <summary>
        /// Sort paths name the raw members, not the displayed text. Spread sorts by Spread although
        /// the cell shows SpreadText, DailyChange sorts by DailyChange rather than DailyChangeText,
        /// and Time sorts by LastQuoteTimeUtc rather than TimeText. The null returned for every
        /// other key turns sorting off in CreateColumn.
        /// </summary>
        private static string? GetSortMemberPath(MarketWatchColumn column)
        {
            return column switch
            {
                MarketWatchColumn.Bid => "Bid",
                MarketWatchColumn.Ask => "Ask",
                MarketWatchColumn.Spread => "Spread",
                MarketWatchColumn.High => "High",
                MarketWatchColumn.Low => "Low",
                MarketWatchColumn.Volume => "Volume",
                MarketWatchColumn.DailyChange => "DailyChange",
                MarketWatchColumn.Time => "LastQuoteTimeUtc",
                _ => null
            };
        }

        /// <summary>
        /// The template's build function runs once per cell and creates a new TextBlock with a
        /// fixed grey foreground and no horizontal alignment set, unlike the right-aligned coloured
        /// cells. Text is bound directly with no converter.
        /// </summary>
        private static IDataTemplate MakeTextCell(string bindingPath)
        {
            return new FuncDataTemplate<MarketSymbol>((_, _) =>
            {
                var tb = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                    FontSize = 8,
                    FontWeight = FontWeight.Bold,
                    Padding = new Thickness(8, 0),
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#5C5C5C"))
                };
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(bindingPath));
                return tb;
            });
        }

        /// <summary>
        /// Right-aligned, with its foreground bound to the row member named by colorPath, so the
        /// colour follows each row's state instead of a fixed grey.
        /// </summary>
        private static IDataTemplate MakeColoredCell(string bindingPath, string colorPath)
        {
            return new FuncDataTemplate<MarketSymbol>((_, _) =>
            {
                var tb = new TextBlock
                {
                    Padding = new Thickness(8, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                    FontSize = 8,
                    FontWeight = FontWeight.Bold
                };
                // A number shows with the row's Digits, so 1.2 shows as 1.20000 for a five-digit
                // symbol; a string such as DailyChangeText passes through unformatted.
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.MultiBinding { Bindings = { new Avalonia.Data.Binding(bindingPath), new Avalonia.Data.Binding("Digits") }, Converter = PriceTextConverter });
                tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(colorPath));
                return tb;
            });
        }

        /// <summary>
        /// Same layout and colour binding as MakeColoredCell, but the text binds straight to
        /// bindingPath with no Digits converter. Time uses it because TimeText is already text.
        /// </summary>
        private static IDataTemplate MakeColoredTextCell(string bindingPath, string colorPath)
        {
            return new FuncDataTemplate<MarketSymbol>((_, _) =>
            {
                var tb = new TextBlock
                {
                    Padding = new Thickness(8, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                    FontSize = 8,
                    FontWeight = FontWeight.Bold
                };
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(bindingPath));
                tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(colorPath));
                return tb;
            });
        }

        /// <summary>
        /// Finds the context-menu entry whose header string is exactly "Columns" and replaces its
        /// children with a single item whose header is a grid of column groups. Returns unchanged
        /// if the view model, the context menu or that entry is missing. The theme is read once
        /// here, so a later theme change shows only after another call.
        /// </summary>
        private void BuildColumnsMenu()
        {
            if (_viewModel == null || MarketWatchDataGrid?.ContextMenu == null)
            {
                return;
            }

            var isDark = ThemeService.Instance.IsDarkMode;

            MenuItem? columnsMenu = null;
            // Only the first matching entry is used. The match is a case-sensitive comparison of
            // Header.ToString(), so an entry whose header is a control rather than a string is not
            // found.
            foreach (var item in ((ItemsControl)MarketWatchDataGrid.ContextMenu).Items)
            {
                if (item is MenuItem mi && mi.Header?.ToString() == "Columns")
                {
                    columnsMenu = mi;
                    break;
                }
            }

            if (columnsMenu == null)
            {
                return;
            }

            // Clearing first means a repeat call replaces the panel instead of adding a second
            // one.
            columnsMenu.Items.Clear();

            var panelBgColor = isDark ? "#1E1E2E" : "#F5F5F5";
            var separatorColor = isDark ? "#3A3A4A" : "#DCDCDC";

            var columnsContainer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto"),
                Background = new SolidColorBrush(Color.Parse(panelBgColor)),
                Margin = new Thickness(0)
            };

            // Each group becomes one vertical panel in grid column groupIndex. Headers in
            // ColumnGroups are matched to ColumnOptions by exact Header text, and a header with no
            // match is skipped silently, so renaming an option's header drops it from the panel.
            for (int groupIndex = 0; groupIndex < ColumnGroups.Length; groupIndex++)
            {
                var groupPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(4, 4, 4, 4),
                    MinWidth = 160
                };

                string[] groupColumns = ColumnGroups[groupIndex];
                foreach (var header in groupColumns)
                {
                    var columnOption = _viewModel.ColumnOptions.FirstOrDefault(c => c.Header == header);
                    if (columnOption != null)
                    {
                        var item = CreateColumnCheckItem(columnOption, isDark);
                        groupPanel.Children.Add(item);
                    }
                }

                Grid.SetColumn(groupPanel, groupIndex);
                columnsContainer.Children.Add(groupPanel);

                // Separators go only between groups: three groups give two separators. Each
                // separator shares the grid cell of the group to its left and is right-aligned, so
                // it draws along that group's right edge.
                if (groupIndex < ColumnGroups.Length - 1)
                {
                    var separator = new Border
                    {
                        Width = 1,
                        Background = new SolidColorBrush(Color.Parse(separatorColor)),
                        Margin = new Thickness(0, 8, 0, 8),
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    Grid.SetColumn(separator, groupIndex);
                    separator.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                    columnsContainer.Children.Add(separator);
                }
            }

            // StaysOpenOnClick keeps the menu open, so several columns can be toggled in one
            // visit.
            var containerMenuItem = new MenuItem
            {
                Header = columnsContainer,
                Padding = new Thickness(0),
                StaysOpenOnClick = true
            };
            columnsMenu.Items.Add(containerMenuItem);
        }

        /// <summary>
        /// Construit le chemin de l'icône SVG pour une colonne donnée, en tenant compte du thème (dark/light).
        /// Chemin : Assets/Icons/columns/{theme}/col_{key}.svg
        /// </summary>
        private static string? GetColumnIconPath(string header, bool isDark)
        {
            // A header with no ColumnIconMap entry gets null, and the caller then builds the row
            // without an icon.
            if (!ColumnIconMap.TryGetValue(header, out var iconName))
            {
                return null;
            }
            var theme = isDark ? "dark" : "light";
            // Utiliser avares:// pour les ressources d'une bibliothèque Avalonia compilée avec <AvaloniaResource>
            return $"avares://GARVARIA.UI/Assets/Icons/columns/{theme}/col_{iconName}.svg";
        }

        /// <summary>
        /// Helper method to create a column checkbox item for the grouped columns panel
        /// </summary>
        private Border CreateColumnCheckItem(ColumnOption columnOption, bool isDark)
        {
            // Colors based on theme
            var checkColor = isDark ? "#60A5FA" : "#185EE0"; // Blue accent
            // These colours are fixed when the item is built and captured by the hover and click
            // handlers below, so an item built in light mode keeps light colours until
            // BuildColumnsMenu runs again.
            var textColor = isDark ? "#E0E0E0" : "#333333";
            var hoverBg = isDark ? "#2A2A3E" : "#E0E0E0";

            // Checkmark icon
            var checkIcon = new PathIcon
            {
                Width = 12,
                Height = 12,
                Margin = new Thickness(0, 0, 4, 0),
                Foreground = columnOption.IsChecked
                    ? new SolidColorBrush(Color.Parse(checkColor))
                    : new SolidColorBrush(Colors.Transparent),
                Data = Avalonia.Media.Geometry.Parse("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z")
            };

            // Icône SVG de la colonne
            string? iconPath = GetColumnIconPath(columnOption.Header, isDark);
            // A null result from SvgSource.Load leaves columnIcon null, just like a caught
            // exception. Either way the row holds only the check icon and the label.
            Image? columnIcon = null;
            if (iconPath != null)
            {
                try
                {
                    var svgSource = SvgSource.Load(iconPath);
                    if (svgSource != null)
                    {
                        columnIcon = new Image
                        {
                            Width = 18,
                            Height = 18,
                            Margin = new Thickness(0, 0, 6, 0),
                            Source = new Avalonia.Svg.Skia.SvgImage { Source = svgSource },
                            VerticalAlignment = VerticalAlignment.Center
                        };
                    }
                }
                catch (Exception)
                {
                    // Ignorer l'icône si le fichier n'est pas trouvé
                }
            }

            // Label
            var textBlock = new TextBlock
            {
                Text = columnOption.Header,
                FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                FontSize = 9,
                FontWeight = FontWeight.Medium,
                Foreground = new SolidColorBrush(Color.Parse(textColor)),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Row container
            var rowPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The check icon must stay the first child, because the click handler finds it as
            // sp.Children[0] to recolour it. Unchecked options keep its space with a transparent
            // brush, so labels stay aligned whether checked or not.
            rowPanel.Children.Add(checkIcon);
            if (columnIcon != null)
            {
                rowPanel.Children.Add(columnIcon);
            }
            rowPanel.Children.Add(textBlock);

            // Border container with checkbox styling
            var border = new Border
            {
                Padding = new Thickness(6, 3),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Colors.Transparent),
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = columnOption,
                Child = rowPanel
            };

            // Hover effects
            border.PointerEntered += (s, e) =>
            {
                // Handlers get the Border from the sender, so one set of lambdas works without
                // capturing the border variable.
                if (s is Border sb)
                {
                    sb.Background = new SolidColorBrush(Color.Parse(hoverBg));
                }
            };

            // Leaving always restores the transparent background the item starts with.
            border.PointerExited += (s, e) =>
            {
                if (s is Border sb)
                {
                    sb.Background = new SolidColorBrush(Colors.Transparent);
                }
            };

            // Click handler
            border.PointerPressed += (s, e) =>
            {
                // The option comes back from Tag. Flipping IsChecked, recolouring the check and
                // calling RebuildColumns updates the grid while the menu stays open. Because
                // RebuildColumns coalesces, rapid clicks lead to one rebuild.
                if (s is Border sb && sb.Tag is ColumnOption option)
                {
                    option.IsChecked = !option.IsChecked;

                    // Update check icon
                    if (sb.Child is StackPanel sp && sp.Children[0] is PathIcon icon)
                    {
                        icon.Foreground = option.IsChecked
                            ? new SolidColorBrush(Color.Parse(checkColor))
                            : new SolidColorBrush(Colors.Transparent);
                    }

                    RebuildColumns();
                }
            };

            return border;
        }

        /// <summary>
        /// Create light-themed check box icon
        /// </summary>
        private static PathIcon CreateCheckBoxIcon(bool isChecked)
        {
            // Unlike the panel's check icon, this colour does not follow the theme.
            var icon = new PathIcon
            {
                Width = 14,
                Height = 14,
                Foreground = isChecked
                    ? new SolidColorBrush(Color.Parse("#185EE0"))
                    : new SolidColorBrush(Colors.Transparent),
                Data = Avalonia.Media.Geometry.Parse("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z")
            };
            return icon;
        }

        /// <summary>
        /// Handles a plain MenuItem whose Tag holds a ColumnOption. It gives the item a new icon
        /// for the new state and then rebuilds the columns. Senders that are not MenuItems, or that
        /// carry no ColumnOption tag, are ignored.
        /// </summary>
        private void OnColumnMenuItemClicked(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
            {
                return;
            }

            var columnOption = menuItem.Tag as ColumnOption;
            if (columnOption == null)
            {
                return;
            }

            // Toggle the checkbox
            columnOption.IsChecked = !columnOption.IsChecked;

            // Update the checkbox icon
            menuItem.Icon = CreateCheckBoxIcon(columnOption.IsChecked);

            // Rebuild columns
            RebuildColumns();
        }

        /// <summary>
        /// LayoutUpdated fires after each layout pass, so the ScrollViewer search is retried until
        /// the grid's template has produced one.
        /// </summary>
        private void InitializeViewportTracking()
        {
            if (MarketWatchDataGrid == null)
            {
                return;
            }

            // Try multiple times to find the ScrollViewer as it may not be immediately available
            MarketWatchDataGrid.LayoutUpdated += OnDataGridLayoutUpdated;
            MarketWatchDataGrid.SizeChanged += OnDataGridSizeChanged;
        }

        /// <summary>
        /// Once found, the ScrollViewer is stored and the LayoutUpdated subscription removed. The
        /// early return covers a callback that arrives after the field has been set.
        /// </summary>
        private void OnDataGridLayoutUpdated(object? sender, EventArgs e)
        {
            if (_dataGridScrollViewer != null)
            {
                return;
            }

            _dataGridScrollViewer = FindScrollViewer(MarketWatchDataGrid);

            if (_dataGridScrollViewer != null)
            {
                // Subscribing before the first report means scrolls after this point are also
                // reported. The row height is measured before that report, so the report runs
                // after _estimatedRowHeight has had a chance to update.
                _dataGridScrollViewer.ScrollChanged += OnDataGridScrollChanged;

                // Unsubscribe from LayoutUpdated to avoid repeated searches
                if (MarketWatchDataGrid != null)
                {
                    MarketWatchDataGrid.LayoutUpdated -= OnDataGridLayoutUpdated;
                }

                // Initial estimation of row height
                TryDetectRowHeight();

                // Force initial viewport report
                ReportViewportToViewModel();
            }
        }

        /// <summary>
        /// Depth-first search: returns the control itself if it is a ScrollViewer, otherwise the
        /// first ScrollViewer found, checking each child before descending into it. Visual children
        /// that are not Controls are skipped along with their subtrees. Returns null when nothing
        /// matches.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(Control? control)
        {
            if (control == null) return null;
            if (control is ScrollViewer sv) return sv;

            var children = control.GetVisualChildren();

            foreach (var child in children)
            {
                if (child is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }

                if (child is Control c)
                {
                    var result = FindScrollViewer(c);
                    if (result != null) return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes the height of the first DataGridRow in visual-tree order that has a positive
        /// height, skipping rows not yet measured. If no row qualifies, or the traversal throws,
        /// _estimatedRowHeight keeps its previous value.
        /// </summary>
        private void TryDetectRowHeight()
        {
            if (MarketWatchDataGrid == null)
            {
                return;
            }

            try
            {
                foreach (var visual in MarketWatchDataGrid.GetVisualDescendants())
                {
                    if (visual is DataGridRow row && row.Bounds.Height > 0)
                    {
                        _estimatedRowHeight = row.Bounds.Height;
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each scroll event disposes the pending timer and starts a one-shot 50 ms timer with an
        /// infinite period, so a burst of events leads to one report. For example, events at 0, 20
        /// and 40 ms give a single report at about 90 ms. The timer fires on a thread-pool thread,
        /// which is why the report is posted to the UI thread.
        /// </summary>
        private void OnDataGridScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // Cancel existing timer
            _viewportDebounceTimer?.Dispose();

            // Create new timer with 50ms debounce
            _viewportDebounceTimer = new System.Threading.Timer(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ReportViewportToViewModel();
                });
            }, null, 50, System.Threading.Timeout.Infinite);
        }
    }
}
