/*
 * Builds in code the visual tree for one chat message: a grid holding a rounded bubble whose
 * alignment, text, text direction and timestamp are bound to the message item's IsAssistant, Text
 * and Timestamp properties. The converters "AlignConv" and "FlowConv" are looked up once through
 * the supplied service provider, so they must be reachable from it. A footer holds a speak button
 * that hands the message to a command on the enclosing list.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// Code-behind for <see cref="AiEducationWindow"/>.
/// </summary>
public partial class AiEducationWindow : Window
{
    private partial class MessageBubbleBuilder
    {
        /// <summary>
        /// Builds the chat bubble shown for a single message.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                Margin = new Thickness(2, 5, 2, 5)
            };

            var bubble = new Border
            {
                MaxWidth = 460,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 10)
            };
            grid.Children.Add(bubble);
            // A dynamic resource, so the bubble colour follows later changes to "ChatBubbleAi".
            bubble[!Border.BackgroundProperty] = new DynamicResourceExtension("ChatBubbleAi");
            bubble[!Layoutable.HorizontalAlignmentProperty] = new Binding("IsAssistant")
            {
                Converter = (IValueConverter)new StaticResourceExtension("AlignConv").ProvideValue(serviceProvider)
            };

            var content = new StackPanel();
            bubble.Child = content;

            var messageText = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                LineHeight = 19
            };
            content.Children.Add(messageText);
            messageText[!TextBlock.TextProperty] = new Binding("Text");
            // The same Text value also drives flow direction through FlowConv, so each message can
            // get its own reading direction.
            messageText[!Visual.FlowDirectionProperty] = new Binding("Text")
            {
                Converter = (IValueConverter)new StaticResourceExtension("FlowConv").ProvideValue(serviceProvider)
            };
            messageText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ChatBubbleAiText");

            var footer = new DockPanel
            {
                Margin = new Thickness(0, 4, 0, 0),
                LastChildFill = false
            };
            content.Children.Add(footer);

            var speakButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2, 0, 2, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                FontSize = 10,
                Content = "🔊"
            };
            footer.Children.Add(speakButton);
            DockPanel.SetDock(speakButton, Avalonia.Controls.Dock.Left);
            ToolTip.SetTip(speakButton, "Read aloud / stop");
            // Only assistant messages show the speak button.
            speakButton[!Visual.IsVisibleProperty] = new Binding("IsAssistant");
            // The bubble's own DataContext is the message, so the command is taken from the
            // nearest ItemsControl's DataContext instead.
            speakButton[!Button.CommandProperty] = new Binding("DataContext.SpeakCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
            // A path-less binding passes the whole message object as the command parameter.
            speakButton[!Button.CommandParameterProperty] = new Binding();

            var timestamp = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            footer.Children.Add(timestamp);
            DockPanel.SetDock(timestamp, Avalonia.Controls.Dock.Right);
            timestamp.Classes.Add("chatTimestamp");
            // A 24-hour format, so 2:05 PM shows as "14:05".
            timestamp[!TextBlock.TextProperty] = new Binding("Timestamp")
            {
                StringFormat = "{0:HH:mm}"
            };

            return grid;
        }
    }
}
