/*
 * Builds the small modal dialogs used to edit a chart drawing: colour, line style and line width
 * pickers, plus a name, visibility and lock dialog. Each method creates a fixed-size window and
 * wraps it with ToolPropertiesTheme.BuildShell, which returns the outer content and hands back a
 * host that receives the method's own panel. Each button's click handler writes one value to the
 * view model or drawing settings and then closes the window. The dialog is shown modally and
 * awaited only when this control's visual root is a Window; otherwise it is built but never
 * opened. The file also declares a three-value axis enum and a struct that pairs a pixel rectangle
 * with axis limits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using AxisLimits = ScottPlot.AxisLimits;
using PixelRect = ScottPlot.PixelRect;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;

namespace GARVARIA.UI.Views.ToolWindow
{
    public partial class ChartView : UserControl
    {
        /// <summary>
        /// Lays out ten swatches in a 5×2 grid, so all ten fill it exactly. Each swatch's index
        /// both picks its preview colour through GetAvaloniaColorFromIndex and is the value passed
        /// to SetColor, so the colour shown is the colour stored; for example, Orange sends 4.
        /// </summary>
        private async void ShowColorPicker(DrawingSettingsViewModel viewModel)
        {
            var colorPicker = new Window
            {
                Title = "Select Color",
                Width = 260,
                Height = 170,
                CanResize = false
            };

            // BuildShell's return value becomes the window content only after the panel is filled;
            // contentHost is where this method's controls go.
            var content = ToolPropertiesTheme.BuildShell(colorPicker, "Select Color", out var contentHost);

            var panel = new UniformGrid
            {
                Columns = 5,
                Rows = 2,
                Margin = new Thickness(14)
            };
            contentHost.Child = panel;

            var colorNames = new[] { ("Red", 0), ("Green", 1), ("Blue", 2),
                             ("Yellow", 3), ("Orange", 4), ("Purple", 5),
                             ("Black", 6), ("White", 7), ("Cyan", 8), ("Magenta", 9) };

            foreach (var (name, colorIndex) in colorNames)
            {
                var btn = ToolPropertiesTheme.SwatchButton(
                    new SolidColorBrush(GetAvaloniaColorFromIndex(colorIndex)),
                    name);
                btn.Width = 36;
                btn.Height = 36;
                // Each foreach iteration has its own colorIndex, so every handler keeps its own
                // swatch's index.
                btn.Click += (_, _) => { viewModel.SetColor(colorIndex); colorPicker.Close(); };
                panel.Children.Add(btn);
            }

            colorPicker.Content = content;
            if (this.VisualRoot is Window owner)
                await colorPicker.ShowDialog(owner);
        }

        private async void ShowLineStylePicker(DrawingSettingsViewModel viewModel)
        {
            var stylePicker = new Window
            {
                Title = "Select Line Style",
                Width = 220,
                Height = 220,
                CanResize = false
            };

            var content = ToolPropertiesTheme.BuildShell(stylePicker, "Select Line Style", out var contentHost);

            var panel = new StackPanel { Margin = new Thickness(12), Spacing = 2 };
            contentHost.Child = panel;

            // These indices, 0 to 3, are passed unchanged to SetLinePattern, so the list order
            // decides which pattern each name selects.
            var styles = new[] { ("Solid", 0), ("Dotted", 1), ("Dashed", 2), ("Dash Dot", 3) };

            foreach (var (name, styleIndex) in styles)
            {
                var btn = ToolPropertiesTheme.ListItemButton(name);
                btn.Click += (_, _) => { viewModel.SetLinePattern(styleIndex); stylePicker.Close(); };
                panel.Children.Add(btn);
            }

            stylePicker.Content = content;
            if (this.VisualRoot is Window owner)
                await stylePicker.ShowDialog(owner);
        }

        private async void ShowLineWidthPicker(DrawingSettingsViewModel viewModel)
        {
            var widthPicker = new Window
            {
                Title = "Select Line Width",
                Width = 220,
                Height = 320,
                CanResize = false
            };

            var content = ToolPropertiesTheme.BuildShell(widthPicker, "Select Line Width", out var contentHost);

            var panel = new StackPanel { Margin = new Thickness(12), Spacing = 2 };

            // Builds ten rows for widths 1 to 10 px. The preview bar's height equals the width
            // value, so a row labelled 4px shows a bar 4 pixels tall.
            for (int i = 1; i <= 10; i++)
            {
                var widthDisplay = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                widthDisplay.Children.Add(new Rectangle
                {
                    Width = 80,
                    Height = i,
                    Fill = ToolPropertiesTheme.BodyTextBrush,
                    VerticalAlignment = VerticalAlignment.Center
                });
                widthDisplay.Children.Add(new TextBlock
                {
                    Text = $"{i}px",
                    VerticalAlignment = VerticalAlignment.Center
                });

                // The for-loop variable is shared across iterations. Without this copy, every
                // handler would read its final value, 11, instead of its own row's width.
                var width = i;
                var button = ToolPropertiesTheme.ListItemButton(widthDisplay);

                button.Click += (_, _) => { viewModel.SetThickness(width); widthPicker.Close(); };
                panel.Children.Add(button);
            }

            // Puts the rows in a ScrollViewer so they can scroll inside the fixed-size,
            // non-resizable window.
            contentHost.Child = new ScrollViewer { Content = panel };
            widthPicker.Content = content;

            if (this.VisualRoot is Window owner)
                await widthPicker.ShowDialog(owner);
        }

        /// <summary>
        /// Edits apply only when OK is pressed. Closing the window any other way leaves the drawing
        /// settings unchanged.
        /// </summary>
        private async void ShowDrawingSettings(SelectableDrawingObject drawing)
        {
            var settingsWindow = new Window
            {
                Title = $"Settings - {drawing.DrawingSettings.Name}",
                Width = 380,
                Height = 340,
                CanResize = false
            };

            var content = ToolPropertiesTheme.BuildShell(settingsWindow, $"Settings - {drawing.DrawingSettings.Name}", out var contentHost);

            // The star row gives the body the spare height, and the Auto row keeps the footer
            // sized to its button at the bottom.
            var panel = new Grid { Margin = new Thickness(18, 14, 18, 14), RowDefinitions = RowDefinitions.Parse("*,Auto") };
            contentHost.Child = panel;

            var body = new StackPanel { Spacing = 12 };
            Grid.SetRow(body, 0);
            panel.Children.Add(body);

            body.Children.Add(ToolPropertiesTheme.Header($"Settings for {drawing.DrawingSettings.Name}"));
            body.Children.Add(ToolPropertiesTheme.Label("Name:"));

            var nameBox = new TextBox { Text = drawing.DrawingSettings.Name };
            body.Children.Add(nameBox);

            var checkBoxesSection = ToolPropertiesTheme.Section();
            var checkBoxesPanel = new StackPanel { Spacing = 6 };
            // The OK handler finds these checkboxes by position, Visible at 0 and Locked at 1, so
            // their order here must stay in step with it.
            checkBoxesPanel.Children.Add(new CheckBox { Content = "Visible", IsChecked = drawing.DrawingSettings.IsVisible });
            checkBoxesPanel.Children.Add(new CheckBox { Content = "Locked", IsChecked = drawing.DrawingSettings.IsLocked });
            checkBoxesSection.Child = checkBoxesPanel;
            body.Children.Add(checkBoxesSection);

            var okButton = ToolPropertiesTheme.PrimaryButton("OK");
            // OK writes the edited name and the checkbox states back to the drawing settings.
            okButton.Click += (_, _) =>
            {
                // A null text value is stored as an empty name.
                drawing.DrawingSettings.Name = nameBox.Text ?? string.Empty;
                // IsChecked is a nullable bool; comparing it with true turns an unchecked or null
                // state into false.
                drawing.DrawingSettings.IsVisible = ((CheckBox)checkBoxesPanel.Children[0]).IsChecked == true;
                drawing.DrawingSettings.IsLocked = ((CheckBox)checkBoxesPanel.Children[1]).IsChecked == true;
                settingsWindow.Close();
            };
            var footer = ToolPropertiesTheme.Footer(okButton);
            Grid.SetRow(footer, 1);
            panel.Children.Add(footer);

            settingsWindow.Content = content;

            if (this.VisualRoot is Window owner)
                await settingsWindow.ShowDialog(owner);
        }

        private enum AxisArea { None, XAxis, YAxis }

        /// <summary>
        /// Bundles the data area's pixel rectangle with the axis limits so both can be held as one
        /// value.
        /// </summary>
        private struct ViewClickContext
        {
            public PixelRect dataRect;
            public AxisLimits limits;
        }
    }
}
