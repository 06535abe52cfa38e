/*
 * Builds the trade window and, in code, the visual tree of a ButtonSpinner-style template. The
 * constructor attaches a view model, then loads the markup. BuildContent assembles a border
 * holding a dock panel with a right-hand column of increase and decrease buttons beside a content
 * presenter. Most visual properties are template-bound to the spinner, and named parts are
 * registered in the template's name scope so ButtonSpinner can find its buttons. CreateArrow
 * supplies the small stroked arrow drawn on each button.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using GARVARIA.UI.ViewModels.Window;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class NewTradeWindow : Window
{
    public NewTradeWindow()
    {
        // Uses the view model from the service provider when one is available and resolves it;
        // otherwise a fresh instance is created, so DataContext is never left null.
        DataContext = ServiceProvider?.GetService(typeof(NewTradeWindowViewModel))
            ?? new NewTradeWindowViewModel();
        // DataContext is assigned before the markup loads, so the context is already in place when
        // InitializeComponent builds the tree.
        InitializeComponent();
    }

    private partial class MarkupBuilders
    {
        // Control template of the trade spinner: content on the left, up/down buttons on the right.
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            // If no name scope is provided, the Register calls below are skipped and the PART_
            // names cannot be looked up through a scope.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            var root = new Border();
            // Outer look (background, border, corners) follows the templated spinner, so setting
            // these on the spinner restyles the whole frame.
            root[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            root[!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty);
            root[!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty);
            root[!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty);
            // Values here use template priority, so a local value set directly on the part still
            // wins over them.
            root.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

            var dockPanel = new DockPanel();
            // The spinner column is added before the presenter on purpose: with LastChildFill the
            // last child, the content presenter, takes all remaining width.
            root.Child = dockPanel;
            dockPanel.SetValue(DockPanel.LastChildFillProperty, true, BindingPriority.Template);

            var spinnerBorder = new Border();
            dockPanel.Children.Add(spinnerBorder);
            spinnerBorder.SetValue(DockPanel.DockProperty, Avalonia.Controls.Dock.Right, BindingPriority.Template);
            // The 16-wide column has a 1-wide left border, leaving 15 for the inner panel set
            // below.
            spinnerBorder.SetValue(Layoutable.WidthProperty, 16d, BindingPriority.Template);
            spinnerBorder.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x08000000u), BindingPriority.Template);
            spinnerBorder[!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty);
            spinnerBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1, 0, 0, 0), BindingPriority.Template);
            // Hiding this border removes the whole button column when ShowButtonSpinner is false.
            spinnerBorder[!Visual.IsVisibleProperty] = new TemplateBinding(ButtonSpinner.ShowButtonSpinnerProperty);

            var spinnerPanel = new StackPanel();
            spinnerBorder.Child = spinnerPanel;
            spinnerPanel.Name = "PART_SpinnerPanel";
            // ButtonSpinner locates its buttons through these PART_ names when the template is
            // applied, so renaming them breaks spinning.
            nameScope?.Register("PART_SpinnerPanel", spinnerPanel);
            spinnerPanel.SetValue(Layoutable.WidthProperty, 15d, BindingPriority.Template);
            spinnerPanel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            spinnerPanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            spinnerPanel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            var increaseButton = new RepeatButton();
            spinnerPanel.Children.Add(increaseButton);
            increaseButton.Name = "PART_IncreaseButton";
            nameScope?.Register("PART_IncreaseButton", increaseButton);
            // The as-cast gives null if the resource is not a ControlTheme, leaving the button
            // without that theme.
            increaseButton.SetValue(StyledElement.ThemeProperty,
                new StaticResourceExtension("TradeSpinnerButtonTheme").ProvideValue(serviceProvider) as ControlTheme,
                BindingPriority.Template);
            // Buttons are skipped by Tab so keyboard focus stays on the content.
            increaseButton.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
            // Both buttons are disabled together whenever AllowSpin is false.
            increaseButton[!InputElement.IsEnabledProperty] = new TemplateBinding(ButtonSpinner.AllowSpinProperty);
            increaseButton.Content = CreateArrow("M0,4 L3.5,0.5 L7,4");

            var separator = new Border();
            spinnerPanel.Children.Add(separator);
            separator.SetValue(Layoutable.HeightProperty, 1d, BindingPriority.Template);
            separator.SetValue(Layoutable.MarginProperty, new Thickness(2, 0, 2, 0), BindingPriority.Template);
            // Separator takes the border brush, so it matches the frame's lines; its 2-unit side
            // margins keep it short of the column edges.
            separator[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty);

            var decreaseButton = new RepeatButton();
            spinnerPanel.Children.Add(decreaseButton);
            decreaseButton.Name = "PART_DecreaseButton";
            nameScope?.Register("PART_DecreaseButton", decreaseButton);
            decreaseButton.SetValue(StyledElement.ThemeProperty,
                new StaticResourceExtension("TradeSpinnerButtonTheme").ProvideValue(serviceProvider) as ControlTheme,
                BindingPriority.Template);
            decreaseButton.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
            decreaseButton[!InputElement.IsEnabledProperty] = new TemplateBinding(ButtonSpinner.AllowSpinProperty);
            decreaseButton.Content = CreateArrow("M0,0 L3.5,3.5 L7,0");

            var contentPresenter = new ContentPresenter();
            dockPanel.Children.Add(contentPresenter);
            contentPresenter.Name = "PART_ContentPresenter";
            nameScope?.Register("PART_ContentPresenter", contentPresenter);
            // Content, template, padding and alignments all pass through from the spinner, so the
            // hosted value is laid out as the spinner itself specifies.
            contentPresenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            contentPresenter[!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);
            contentPresenter[!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
            contentPresenter[!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty);
            contentPresenter[!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty);

            return root;
        }

        /// <summary>
        /// Wraps the path in a 7-by-4 Viewbox with uniform stretch, so the geometry is scaled to
        /// fit that box whatever its own coordinate size.
        /// </summary>
        private static Viewbox CreateArrow(string pathData)
        {
            var viewbox = new Viewbox();
            viewbox.SetValue(Layoutable.WidthProperty, 7d, BindingPriority.Template);
            viewbox.SetValue(Layoutable.HeightProperty, 4d, BindingPriority.Template);
            viewbox.SetValue(Viewbox.StretchProperty, Stretch.Uniform, BindingPriority.Template);

            var arrow = new Avalonia.Controls.Shapes.Path();
            viewbox.Child = arrow;
            arrow.SetValue(Avalonia.Controls.Shapes.Path.DataProperty, Geometry.Parse(pathData), BindingPriority.Template);
            arrow.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            // Stroke follows the spinner's Foreground, so the arrows change colour with the text;
            // only the stroke is bound, the fill is fixed.
            arrow[!Shape.StrokeProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty);
            arrow.SetValue(Shape.StrokeThicknessProperty, 1.25, BindingPriority.Template);
            // Round caps and joins soften the ends and the tip of the thin 1.25-wide stroke.
            arrow.SetValue(Shape.StrokeLineCapProperty, PenLineCap.Round, BindingPriority.Template);
            arrow.SetValue(Shape.StrokeJoinProperty, PenLineJoin.Round, BindingPriority.Template);

            return viewbox;
        }
    }
}
