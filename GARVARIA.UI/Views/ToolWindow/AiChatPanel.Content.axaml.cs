/*
 * Builds in code the visual tree for one chat message: a margined Grid holding a rounded bubble
 * whose alignment and colours follow the item's IsAssistant flag. Inside the bubble sit selectable
 * message text and a footer with a read-aloud button and a time stamp. Every value comes from
 * bindings against the message item's Content, IsAssistant and Timestamp, except the read-aloud
 * command, which is taken from the enclosing ItemsControl's DataContext. The caller's service
 * provider resolves the "AlignConv" and "FlowConv" resources, so building must happen where they
 * can be found.
 */
namespace GARVARIA.UI.Views.ToolWindow;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GARVARIA.UI.ViewModels;

/// <summary>
/// Chat panel showing messages as bubbles, with a read-aloud button per assistant message.
/// </summary>
public partial class AiChatPanel : UserControl
{
    private class ChatPanelBuilder
    {
        /// <summary>
        /// Creates a new, unshared tree on each call, and uses serviceProvider only to resolve the
        /// two converters.
        /// </summary>
        public static object BuildChatPanel(IServiceProvider serviceProvider)
        {
            var root = new Grid
            {
                Margin = new Thickness(2, 5, 2, 5),
            };

            var bubble = new Border();
            root.Children.Add(bubble);
            bubble.MaxWidth = 480;
            bubble.CornerRadius = new CornerRadius(10, 10, 10, 10);
            bubble.Padding = new Thickness(12, 10, 12, 10);
            // The "!" negates IsAssistant before AlignConv sees it, so the converter gets true for
            // the user's messages.
            bubble.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("!IsAssistant")
            {
                Converter = (IValueConverter)new StaticResourceExtension("AlignConv").ProvideValue(serviceProvider),
            });
            // These first two styles give every bubble the assistant colours by default; the
            // "user" styles added after them override both when the class is present.
            bubble.Styles.Add(new Style(x => x.OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ChatBubbleAi")),
                },
            });
            // The Descendant selector lets the bubble's style reach the SelectableTextBlock nested
            // inside the StackPanel.
            bubble.Styles.Add(new Style(x => x.OfType<Border>().Descendant().OfType<SelectableTextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ChatBubbleAiText")) },
            });
            // The user's own messages take the user bubble's colours.
            bubble.Styles.Add(new Style(x => x.OfType<Border>().Class("user"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ChatBubbleUser")) },
            });
            bubble.Styles.Add(new Style(x => x.OfType<Border>().Class("user").Descendant().OfType<SelectableTextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ChatBubbleUserText")) },
            });
            // Sets the "user" class whenever IsAssistant is false, which switches both background
            // and text colour at once.
            bubble.BindClass("user", new Binding("!IsAssistant"), null);

            var content = new StackPanel();
            bubble.Child = content;

            var messageText = new SelectableTextBlock();
            content.Children.Add(messageText);
            messageText.Bind(TextBlock.TextProperty, new Binding("Content"));
            messageText.TextWrapping = TextWrapping.Wrap;
            messageText.FontSize = 11;
            messageText.LineHeight = 18;
            // Flow direction is derived from the same Content string through FlowConv, so each
            // message's direction follows its own text.
            messageText.Bind(Visual.FlowDirectionProperty, new Binding("Content")
            {
                Converter = (IValueConverter)new StaticResourceExtension("FlowConv").ProvideValue(serviceProvider),
            });

            var footer = new DockPanel();
            content.Children.Add(footer);
            footer.Margin = new Thickness(0, 4, 0, 0);
            // With LastChildFill off, the timestamp keeps its natural width and stays right-docked
            // instead of stretching across the footer.
            footer.LastChildFill = false;

            var readAloudButton = new Button();
            footer.Children.Add(readAloudButton);
            DockPanel.SetDock(readAloudButton, Dock.Left);
            readAloudButton.Background = Brushes.Transparent;
            readAloudButton.BorderThickness = new Thickness(0);
            readAloudButton.Padding = new Thickness(2, 0, 2, 0);
            readAloudButton.Cursor = new Cursor(StandardCursorType.Hand);
            readAloudButton.FontSize = 10;
            readAloudButton.Content = "🔊";
            ToolTip.SetTip(readAloudButton, "Read aloud / stop");
            readAloudButton.Bind(Visual.IsVisibleProperty, new Binding("IsAssistant"));
            // The bubble's DataContext is the message itself, so the command has to be looked up
            // on the nearest ItemsControl ancestor's DataContext.
            readAloudButton.Bind(Button.CommandProperty, new Binding("DataContext.ReadAloudCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            });
            // An empty binding passes the whole message item as the parameter, telling the command
            // which message to read or stop.
            readAloudButton.Bind(Button.CommandParameterProperty, new Binding());

            var timestamp = new TextBlock();
            footer.Children.Add(timestamp);
            DockPanel.SetDock(timestamp, Dock.Right);
            timestamp.Classes.Add("chatTimestamp");
            timestamp.VerticalAlignment = VerticalAlignment.Center;
            // The format keeps only 24-hour hours and minutes, so 14:05:37 shows as "14:05".
            timestamp.Bind(TextBlock.TextProperty, new Binding("Timestamp")
            {
                StringFormat = "{0:HH:mm}",
            });

            return root;
        }
    }
}
