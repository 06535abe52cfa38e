/*
 * Supplies the chat window's resources as factory methods: a light and a dark brush for each
 * palette key, the AlignConv and FlowConv converters, and the message bubble. Each factory takes
 * an IServiceProvider and ignores it, except MessageBubble. MessageBubble passes either the given
 * provider or the static Converters scope to MessageBubbleBuilder, which looks up AlignConv and
 * FlowConv by key. The FlowConv factory returns AiChatPanel's shared converter, so both chat views
 * choose reading direction by the same first-letter rule.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class AiEducationWindow
{
    /// <summary>
    /// What the code-written InitializeComponent takes from its missing markup: the chat palette (a light and a
    /// dark brush per key), the converters AlignConv and FlowConv, and the message bubble.
    /// </summary>
    private static class ChatPalette
    {
        /// <summary>
        /// The value is ARGB, high byte first, as Color.FromUInt32 reads it. Each call builds a new
        /// brush, so no two resources share a brush instance.
        /// </summary>
        private static object Brush(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

        /// <summary>
        /// Light and dark sets use the same key names after the prefix. A key added to one set
        /// needs its partner in the other, or that key has no brush in the other theme.
        /// </summary>
        public static object LightChatBg(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object LightChatHeaderBg(IServiceProvider? _) => Brush(0xFFF6F8FA);
        public static object LightChatBorder(IServiceProvider? _) => Brush(0xFFD0D7DE);
        public static object LightChatText(IServiceProvider? _) => Brush(0xFF1F2328);
        public static object LightChatHint(IServiceProvider? _) => Brush(0xFF656D76);
        public static object LightChatAccent(IServiceProvider? _) => Brush(0xFF0969DA);
        public static object LightChatAccentText(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object LightChatBubbleAi(IServiceProvider? _) => Brush(0xFFF6F8FA);
        public static object LightChatBubbleAiText(IServiceProvider? _) => Brush(0xFF1F2328);
        public static object LightChatBubbleUser(IServiceProvider? _) => Brush(0xFF0969DA);
        public static object LightChatBubbleUserText(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object LightChatInputBg(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object LightChatErrBg(IServiceProvider? _) => Brush(0xFFFFEBE9);
        public static object LightChatErrText(IServiceProvider? _) => Brush(0xFFCF222E);
        public static object LightChatActionHover(IServiceProvider? _) => Brush(0xFFEAEEF2);
        public static object LightChatActionPressed(IServiceProvider? _) => Brush(0xFFD0D7DE);
        /// <summary>
        /// The alpha byte here is 0x1A rather than 0xFF, so this accent is a translucent tint over
        /// whatever lies beneath it.
        /// </summary>
        public static object LightChatAccentSoft(IServiceProvider? _) => Brush(0x1A0969DA);

        // Dark: the values of the App's chat brushes.
        public static object DarkChatBg(IServiceProvider? _) => Brush(0xFF1C2128);
        public static object DarkChatHeaderBg(IServiceProvider? _) => Brush(0xFF22272E);
        public static object DarkChatBorder(IServiceProvider? _) => Brush(0xFF444C56);
        public static object DarkChatText(IServiceProvider? _) => Brush(0xFFE6EDF3);
        public static object DarkChatHint(IServiceProvider? _) => Brush(0xFF768390);
        public static object DarkChatAccent(IServiceProvider? _) => Brush(0xFF2F81F7);
        public static object DarkChatAccentText(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object DarkChatBubbleAi(IServiceProvider? _) => Brush(0xFF2D333B);
        public static object DarkChatBubbleAiText(IServiceProvider? _) => Brush(0xFFE6EDF3);
        public static object DarkChatBubbleUser(IServiceProvider? _) => Brush(0xFF1F6FEB);
        public static object DarkChatBubbleUserText(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object DarkChatInputBg(IServiceProvider? _) => Brush(0xFF2D333B);
        /// <summary>
        /// The alpha byte is 0x33, so the dark error background is a translucent red wash rather
        /// than a solid fill.
        /// </summary>
        public static object DarkChatErrBg(IServiceProvider? _) => Brush(0x33EF5350);
        public static object DarkChatErrText(IServiceProvider? _) => Brush(0xFFFF9A9A);
        public static object DarkChatActionHover(IServiceProvider? _) => Brush(0xFF373E47);
        public static object DarkChatActionPressed(IServiceProvider? _) => Brush(0xFF444C56);
        public static object DarkChatAccentSoft(IServiceProvider? _) => Brush(0x332F81F7);

        /// <summary>AlignConv: the tutor's messages on the left, the learner's on the right.</summary>
        public static object AlignConverter(IServiceProvider? _) =>
            new FuncValueConverter<bool, HorizontalAlignment>(isAssistant =>
                isAssistant ? HorizontalAlignment.Left : HorizontalAlignment.Right);

        /// <summary>FlowConv: right-to-left for text written in a right-to-left script.</summary>
        public static object FlowConverter(IServiceProvider? _) => AiChatPanel.FlowConverter;

        /// <summary>
        /// The message bubble. Without a provider of its own it resolves AlignConv and FlowConv from a
        /// dictionary holding them, as the window's resources do.
        /// </summary>
        public static object MessageBubble(IServiceProvider? serviceProvider) =>
            MessageBubbleBuilder.BuildContent(serviceProvider ?? Converters);

        /// <summary>
        /// The dictionary's keys must match the names that MessageBubbleBuilder resolves
        /// ("AlignConv" and "FlowConv"); a missing or renamed key breaks the fallback used when
        /// MessageBubble gets a null provider. The AlignConv entry is a new converter made by
        /// AlignConverter, while the FlowConv entry is AiChatPanel's shared instance.
        /// </summary>
        private static readonly IServiceProvider Converters = new ResourceScope(new ResourceDictionary
        {
            ["AlignConv"] = AlignConverter(null),
            ["FlowConv"] = FlowConverter(null),
        });
    }
}
