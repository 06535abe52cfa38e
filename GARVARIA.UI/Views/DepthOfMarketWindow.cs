/*
 * Builds in code the control template for a spin-button control: a clipped border wraps a dock
 * panel, with a strip on the right holding increase and decrease repeat buttons and a content
 * presenter filling the rest. Template bindings tie the parts to the templated control's
 * background, border, foreground, padding and content, so the strip shows only while
 * ShowButtonSpinner is true and the buttons are enabled only while AllowSpin is true. Each PART_
 * element is registered in a name scope taken from the service provider, so the templated control
 * can look the parts up by name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace GARVARIA.UI.Views;

public partial class DepthOfMarketWindow : Window
{
    private partial class DepthOfMarketTemplateBuilder
    {
        public static object BuildTemplate(IServiceProvider serviceProvider)
        {
            // When the provider is null or offers no INameScope, the parts are registered in a new
            // scope that this method never returns, so nothing outside can find them by name.
            var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope ?? new NameScope();

            var root = new Border
            {
                [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
            };
            // Template priority lets local values and style triggers on these elements take
            // precedence over the values set here.
            root.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

            var dockPanel = new DockPanel();
            // The content presenter is added last, so it takes the space the right-docked strip
            // leaves; reordering the Children.Add calls would change which element fills.
            dockPanel.SetValue(DockPanel.LastChildFillProperty, true, BindingPriority.Template);
            root.Child = dockPanel;

            var spinnerBorder = new Border
            {
                [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!Visual.IsVisibleProperty] = new TemplateBinding(ButtonSpinner.ShowButtonSpinnerProperty),
            };
            spinnerBorder.SetValue(DockPanel.DockProperty, Avalonia.Controls.Dock.Right, BindingPriority.Template);
            // The strip is 16 wide and has a 1-pixel left border, which leaves exactly the 15
            // units given to the spinner panel below.
            spinnerBorder.SetValue(Layoutable.WidthProperty, 16d, BindingPriority.Template);
            spinnerBorder.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x08000000u), BindingPriority.Template);
            spinnerBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1, 0, 0, 0), BindingPriority.Template);
            dockPanel.Children.Add(spinnerBorder);

            var spinnerPanel = new StackPanel { Name = "PART_SpinnerPanel" };
            nameScope.Register("PART_SpinnerPanel", spinnerPanel);
            spinnerPanel.SetValue(Layoutable.WidthProperty, 15d, BindingPriority.Template);
            spinnerPanel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            spinnerPanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            spinnerPanel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            spinnerBorder.Child = spinnerPanel;

            // Both arrow buttons come from this helper, so each one registers its name in the same
            // scope and gets the same theme, size and stroke.
            RepeatButton CreateSpinnerButton(string name, string arrowData)
            {
                var button = new RepeatButton
                {
                    Name = name,
                    [!InputElement.IsEnabledProperty] = new TemplateBinding(ButtonSpinner.AllowSpinProperty),
                };
                nameScope.Register(name, button);
                // The theme is looked up as a resource from the button's own position, so it stays
                // unset until a resource with that key is in reach and follows the resource if it
                // changes.
                button.Bind(StyledElement.ThemeProperty, button.GetResourceObservable("TradeSpinnerButtonTheme"), BindingPriority.Template);
                // Keeping the arrows out of the tab order lets keyboard focus move straight past
                // them.
                button.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);

                // The Viewbox scales the 7-by-4 arrow geometry uniformly into a 7-by-4 box.
                var viewbox = new Viewbox();
                viewbox.SetValue(Layoutable.WidthProperty, 7d, BindingPriority.Template);
                viewbox.SetValue(Layoutable.HeightProperty, 4d, BindingPriority.Template);
                viewbox.SetValue(Viewbox.StretchProperty, Stretch.Uniform, BindingPriority.Template);
                button.Content = viewbox;

                var arrow = new Path
                {
                    [!Shape.StrokeProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty),
                };
                // The increase path rises from y=4 to a peak at y=0.5, an upward chevron; the
                // decrease path mirrors it downward.
                arrow.SetValue(Path.DataProperty, Geometry.Parse(arrowData), BindingPriority.Template);
                arrow.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                arrow.SetValue(Shape.StrokeThicknessProperty, 1.25, BindingPriority.Template);
                arrow.SetValue(Shape.StrokeLineCapProperty, PenLineCap.Round, BindingPriority.Template);
                arrow.SetValue(Shape.StrokeJoinProperty, PenLineJoin.Round, BindingPriority.Template);
                viewbox.Child = arrow;

                return button;
            }

            spinnerPanel.Children.Add(CreateSpinnerButton("PART_IncreaseButton", "M0,4 L3.5,0.5 L7,4"));

            var separator = new Border
            {
                [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
            };
            // The separator is a 1-pixel line inset 2 units on each side and painted with the
            // control's border brush.
            separator.SetValue(Layoutable.HeightProperty, 1d, BindingPriority.Template);
            separator.SetValue(Layoutable.MarginProperty, new Thickness(2, 0, 2, 0), BindingPriority.Template);
            spinnerPanel.Children.Add(separator);

            spinnerPanel.Children.Add(CreateSpinnerButton("PART_DecreaseButton", "M0,0 L3.5,3.5 L7,0"));

            var contentPresenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                [!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty),
            };
            // Registering the presenter under the same name it carries lets lookups through the
            // scope and lookups by Name find the same element.
            nameScope.Register("PART_ContentPresenter", contentPresenter);
            dockPanel.Children.Add(contentPresenter);

            // Only the outer border is returned; all other elements are reachable only through it
            // or through the name scope.
            return root;
        }
    }
}
