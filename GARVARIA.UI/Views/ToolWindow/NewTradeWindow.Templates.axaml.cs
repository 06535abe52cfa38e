/*
 * Builds two pieces of UI in code for the trade window and returns each as a new element tree. The
 * first is a control template for a numeric up-down: a validation wrapper, a button spinner and a
 * text box, with most of their look forwarded from the templated parent through TemplateBinding.
 * The second is a tree node header showing an icon and a name, bound to a data context with
 * NodeOpacity, IsFolder and Name properties. Neither method keeps state between calls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class NewTradeWindow : Avalonia.Controls.Window
{
    private partial class MarkupBuilders
    {
        /// <summary>
        /// The service provider supplies the name scope for the template parts and resolves the
        /// static resource used for the spinner theme.
        /// </summary>
        public static object BuildSpinnerTemplate(System.IServiceProvider serviceProvider)
        {
            // The name scope may be absent; the null-conditional calls below then skip
            // registration, and the parts cannot be found by name.
            INameScope? nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            DataValidationErrors dataValidationErrors = new DataValidationErrors();

            ButtonSpinner buttonSpinner = new ButtonSpinner();
            // The spinner is wrapped so that validation errors on the templated control can be
            // shown around the whole field.
            dataValidationErrors.Content = buttonSpinner;
            // The parent control finds its parts by these PART_ names, so they must match exactly.
            buttonSpinner.Name = "PART_Spinner";
            nameScope?.Register("PART_Spinner", buttonSpinner);
            // A static resource is looked up once, when the template is built. The cast fails if
            // the resource is not a ControlTheme.
            buttonSpinner.Theme = (ControlTheme)new StaticResourceExtension("TradeCompactButtonSpinnerTheme").ProvideValue(serviceProvider);
            buttonSpinner.Bind(TemplatedControl.BackgroundProperty, (IBinding)new TemplateBinding(TemplatedControl.BackgroundProperty));
            buttonSpinner.Bind(TemplatedControl.BorderThicknessProperty, (IBinding)new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            buttonSpinner.Bind(TemplatedControl.BorderBrushProperty, (IBinding)new TemplateBinding(TemplatedControl.BorderBrushProperty));
            buttonSpinner.Bind(TemplatedControl.CornerRadiusProperty, (IBinding)new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            buttonSpinner.Bind(TemplatedControl.ForegroundProperty, (IBinding)new TemplateBinding(TemplatedControl.ForegroundProperty));
            // The spinner itself is skipped when tabbing, so keyboard focus lands on the text box
            // inside it.
            buttonSpinner.IsTabStop = false;
            buttonSpinner.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
            buttonSpinner.MinWidth = 0.0;
            buttonSpinner.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            buttonSpinner.VerticalContentAlignment = VerticalAlignment.Stretch;
            // These two bindings read NumericUpDown properties, so this template expects a
            // NumericUpDown as its templated parent.
            buttonSpinner.Bind(ButtonSpinner.AllowSpinProperty, (IBinding)new TemplateBinding(NumericUpDown.AllowSpinProperty));
            buttonSpinner.Bind(ButtonSpinner.ShowButtonSpinnerProperty, (IBinding)new TemplateBinding(NumericUpDown.ShowButtonSpinnerProperty));
            buttonSpinner.ButtonSpinnerLocation = Location.Right;

            TextBox textBox = new TextBox();
            buttonSpinner.Content = textBox;
            textBox.Name = "PART_TextBox";
            nameScope?.Register("PART_TextBox", textBox);
            // The transparent background and border, with zero thickness and corner radius, leave
            // only the spinner's own outline visible.
            textBox.Background = new ImmutableSolidColorBrush(Colors.Transparent);
            textBox.BorderBrush = new ImmutableSolidColorBrush(Colors.Transparent);
            textBox.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
            textBox.CornerRadius = new CornerRadius(0.0, 0.0, 0.0, 0.0);
            // The 16-unit left margin shifts the centred text, while the spinner buttons sit on
            // the right.
            textBox.Margin = new Thickness(16.0, 0.0, 0.0, 0.0);
            textBox.Bind(TemplatedControl.PaddingProperty, (IBinding)new TemplateBinding(TemplatedControl.PaddingProperty));
            textBox.MinWidth = 0.0;
            textBox.MinHeight = 20.0;
            textBox.Bind(TemplatedControl.ForegroundProperty, (IBinding)new TemplateBinding(TemplatedControl.ForegroundProperty));
            textBox.SelectionBrush = new ImmutableSolidColorBrush(4282090230u);
            textBox.Bind(TextBox.WatermarkProperty, (IBinding)new TemplateBinding(NumericUpDown.WatermarkProperty));
            textBox.Bind(TextBox.IsReadOnlyProperty, (IBinding)new TemplateBinding(NumericUpDown.IsReadOnlyProperty));
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            textBox.HorizontalContentAlignment = HorizontalAlignment.Center;
            textBox.Bind(TextBox.TextProperty, (IBinding)new TemplateBinding(NumericUpDown.TextProperty));
            textBox.TextAlignment = TextAlignment.Center;
            // Return does not add a line and text does not wrap, which keeps the field to a single
            // line.
            textBox.AcceptsReturn = false;
            textBox.TextWrapping = TextWrapping.NoWrap;

            return dataValidationErrors;
        }

        /// <summary>
        /// Builds one header per tree node. All values come from bindings to the node's data
        /// context.
        /// </summary>
        public static object BuildNodeHeader(System.IServiceProvider serviceProvider)
        {
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            stackPanel.Spacing = 6.0;
            stackPanel.VerticalAlignment = VerticalAlignment.Center;
            // The whole header, icon and name together, fades by the node's NodeOpacity.
            stackPanel.Bind(Visual.OpacityProperty, new Binding("NodeOpacity"));

            // A fixed 14 by 14 panel holds both icons stacked, so the name stays in the same
            // position whichever icon shows.
            Panel iconPanel = new Panel();
            stackPanel.Children.Add(iconPanel);
            iconPanel.Width = 14.0;
            iconPanel.Height = 14.0;

            PathIcon folderIcon = new PathIcon();
            iconPanel.Children.Add(folderIcon);
            folderIcon.Data = Geometry.Parse("M2 4a2 2 0 012-2h3.586A2 2 0 019 2.586L10.414 4H14a2 2 0 012 2v10a2 2 0 01-2 2H4a2 2 0 01-2-2V4z");
            folderIcon.Width = 12.0;
            folderIcon.Height = 12.0;
            folderIcon.Foreground = new ImmutableSolidColorBrush(4293306391u);
            // The folder icon binds to IsFolder and the item icon to its negation, so for a
            // boolean value exactly one of them is visible.
            folderIcon.Bind(Visual.IsVisibleProperty, new Binding("IsFolder"));

            Border itemIcon = new Border();
            iconPanel.Children.Add(itemIcon);
            itemIcon.Width = 12.0;
            itemIcon.Height = 12.0;
            itemIcon.CornerRadius = new CornerRadius(2.0, 2.0, 2.0, 2.0);
            itemIcon.Background = new ImmutableSolidColorBrush(4293969484u);
            itemIcon.BorderBrush = new ImmutableSolidColorBrush(4290349611u);
            itemIcon.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
            itemIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsFolder"));

            TextBlock symbolText = new TextBlock();
            itemIcon.Child = symbolText;
            symbolText.Text = "$";
            symbolText.FontSize = 9.0;
            symbolText.FontWeight = FontWeight.Bold;
            symbolText.Foreground = new ImmutableSolidColorBrush(4284103168u);
            symbolText.HorizontalAlignment = HorizontalAlignment.Center;
            symbolText.VerticalAlignment = VerticalAlignment.Center;

            TextBlock nameText = new TextBlock();
            stackPanel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.VerticalAlignment = VerticalAlignment.Center;
            // A dynamic resource is used here so the label brush follows later changes to
            // FormLabelBrush, such as a theme switch.
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FormLabelBrush"));

            return stackPanel;
        }
    }
}
