/*
 * Builds, in code, the visual tree of a compact numeric up-down template: a DataValidationErrors
 * root wrapping a ButtonSpinner, which wraps a TextBox. The spinner and text box are registered
 * under their PART_ names in the caller's name scope, so the templated control can find them after
 * the template is applied. Most appearance and behavior properties are forwarded from the
 * templated parent through TemplateBindings, and the rest are fixed at template priority.
 */
namespace GARVARIA.UI.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Styling;
    
    
    /// <summary>
    /// GARVARIA.UI.Views.DepthOfMarketWindow
    /// </summary>
    public partial class DepthOfMarketWindow : Avalonia.Controls.Window {
        private partial class DepthOfMarketTemplateBuilder {
            /// <summary>
            /// Returns the root of a new tree on each call. The service provider supplies both the
            /// name scope and the resource lookup for the spinner theme.
            /// </summary>
            public static object BuildSpinnerTemplate(System.IServiceProvider? serviceProvider) {
                var root = new DataValidationErrors();
                // With no provider or no registered scope this is null, and the parts below are
                // then named but not registered.
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

                var spinner = new ButtonSpinner();
                root.Content = spinner;
                spinner.Name = "PART_Spinner";
                // The templated control looks parts up by these exact names, so renaming either
                // one breaks that lookup.
                nameScope?.Register("PART_Spinner", spinner);

                // If the resource is not a ControlTheme, the `as` cast on the next line yields
                // null and no theme is applied.
                var theme = new StaticResourceExtension("TradeCompactButtonSpinnerTheme").ProvideValue(serviceProvider!);
                spinner.SetValue(StyledElement.ThemeProperty, theme as ControlTheme, BindingPriority.Template);
                // These bindings let the parent's own background, border, corner radius and
                // foreground show on the spinner, so restyling the parent restyles the template.
                spinner.Bind(TemplatedControl.BackgroundProperty, (IBinding)new TemplateBinding(TemplatedControl.BackgroundProperty));
                spinner.Bind(TemplatedControl.BorderThicknessProperty, (IBinding)new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                spinner.Bind(TemplatedControl.BorderBrushProperty, (IBinding)new TemplateBinding(TemplatedControl.BorderBrushProperty));
                spinner.Bind(TemplatedControl.CornerRadiusProperty, (IBinding)new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                spinner.Bind(TemplatedControl.ForegroundProperty, (IBinding)new TemplateBinding(TemplatedControl.ForegroundProperty));
                // Only the spinner leaves the tab order, so keyboard focus lands on the inner text
                // box.
                spinner.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
                spinner.SetValue(TemplatedControl.PaddingProperty, new Thickness(0), BindingPriority.Template);
                spinner.SetValue(Layoutable.MinWidthProperty, 0d, BindingPriority.Template);
                spinner.SetValue(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
                spinner.SetValue(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
                // Spin permission and button visibility follow the parent's NumericUpDown
                // properties, and the buttons sit on the right.
                spinner.Bind(ButtonSpinner.AllowSpinProperty, (IBinding)new TemplateBinding(NumericUpDown.AllowSpinProperty));
                spinner.Bind(ButtonSpinner.ShowButtonSpinnerProperty, (IBinding)new TemplateBinding(NumericUpDown.ShowButtonSpinnerProperty));
                spinner.SetValue(ButtonSpinner.ButtonSpinnerLocationProperty, Location.Right, BindingPriority.Template);

                var textBox = new TextBox();
                spinner.Content = textBox;
                textBox.Name = "PART_TextBox";
                nameScope?.Register("PART_TextBox", textBox);

                // Alpha 00 makes the box background and border transparent, so the spinner's
                // forwarded background and border show through.
                textBox.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                textBox.SetValue(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                textBox.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
                textBox.SetValue(TemplatedControl.CornerRadiusProperty, new CornerRadius(0), BindingPriority.Template);
                // The 16-unit left margin applies only to the text box, and its padding comes from
                // the parent.
                textBox.SetValue(Layoutable.MarginProperty, new Thickness(16, 0, 0, 0), BindingPriority.Template);
                textBox.Bind(TemplatedControl.PaddingProperty, (IBinding)new TemplateBinding(TemplatedControl.PaddingProperty));
                textBox.SetValue(Layoutable.MinWidthProperty, 0d, BindingPriority.Template);
                textBox.SetValue(Layoutable.MinHeightProperty, 20d, BindingPriority.Template);
                textBox.Bind(TemplatedControl.ForegroundProperty, (IBinding)new TemplateBinding(TemplatedControl.ForegroundProperty));
                textBox.SetValue(TextBox.SelectionBrushProperty, new ImmutableSolidColorBrush(0xFF3B82F6u), BindingPriority.Template);
                // The watermark, read-only state and text all come from the parent, so text entry
                // goes through the same Text property the parent exposes.
                textBox.Bind(TextBox.WatermarkProperty, (IBinding)new TemplateBinding(NumericUpDown.WatermarkProperty));
                textBox.Bind(TextBox.IsReadOnlyProperty, (IBinding)new TemplateBinding(NumericUpDown.IsReadOnlyProperty));
                textBox.SetValue(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                textBox.SetValue(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                textBox.Bind(TextBox.TextProperty, (IBinding)new TemplateBinding(NumericUpDown.TextProperty));
                textBox.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Center, BindingPriority.Template);
                // No return acceptance and no wrapping keep the value on a single line.
                textBox.SetValue(TextBox.AcceptsReturnProperty, false, BindingPriority.Template);
                textBox.SetValue(TextBox.TextWrappingProperty, TextWrapping.NoWrap, BindingPriority.Template);

                // The DataValidationErrors root wraps the spinner, so validation errors are
                // displayed around the whole control.
                return root;
            }
        }
    }
}
