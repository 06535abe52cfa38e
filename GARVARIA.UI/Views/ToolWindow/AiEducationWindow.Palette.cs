using System;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class AiEducationWindow
{
    /// <summary>
    /// What the code-written InitializeComponent takes from its missing markup: the chat palette (light 1–17,
    /// dark 18–34, one brush per key in the order InitializeComponent adds them), the converters AlignConv (35)
    /// and FlowConv (36), and the message bubble (37).
    /// </summary>
    private static class XamlClosure_15
    {
        private static object Brush(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

        // Light: ChatBg, ChatHeaderBg, ChatBorder, ChatText, ChatHint, ChatAccent, ChatAccentText, ChatBubbleAi,
        // ChatBubbleAiText, ChatBubbleUser, ChatBubbleUserText, ChatInputBg, ChatErrBg, ChatErrText,
        // ChatActionHover, ChatActionPressed, ChatAccentSoft.
        public static object Build_1(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object Build_2(IServiceProvider? _) => Brush(0xFFF6F8FA);
        public static object Build_3(IServiceProvider? _) => Brush(0xFFD0D7DE);
        public static object Build_4(IServiceProvider? _) => Brush(0xFF1F2328);
        public static object Build_5(IServiceProvider? _) => Brush(0xFF656D76);
        public static object Build_6(IServiceProvider? _) => Brush(0xFF0969DA);
        public static object Build_7(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object Build_8(IServiceProvider? _) => Brush(0xFFF6F8FA);
        public static object Build_9(IServiceProvider? _) => Brush(0xFF1F2328);
        public static object Build_10(IServiceProvider? _) => Brush(0xFF0969DA);
        public static object Build_11(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object Build_12(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object Build_13(IServiceProvider? _) => Brush(0xFFFFEBE9);
        public static object Build_14(IServiceProvider? _) => Brush(0xFFCF222E);
        public static object Build_15(IServiceProvider? _) => Brush(0xFFEAEEF2);
        public static object Build_16(IServiceProvider? _) => Brush(0xFFD0D7DE);
        public static object Build_17(IServiceProvider? _) => Brush(0x1A0969DA);

        // Dark, the same keys (the values of the App's chat brushes).
        public static object Build_18(IServiceProvider? _) => Brush(0xFF1C2128);
        public static object Build_19(IServiceProvider? _) => Brush(0xFF22272E);
        public static object Build_20(IServiceProvider? _) => Brush(0xFF444C56);
        public static object Build_21(IServiceProvider? _) => Brush(0xFFE6EDF3);
        public static object Build_22(IServiceProvider? _) => Brush(0xFF768390);
        public static object Build_23(IServiceProvider? _) => Brush(0xFF2F81F7);
        public static object Build_24(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object Build_25(IServiceProvider? _) => Brush(0xFF2D333B);
        public static object Build_26(IServiceProvider? _) => Brush(0xFFE6EDF3);
        public static object Build_27(IServiceProvider? _) => Brush(0xFF1F6FEB);
        public static object Build_28(IServiceProvider? _) => Brush(0xFFFFFFFF);
        public static object Build_29(IServiceProvider? _) => Brush(0xFF2D333B);
        public static object Build_30(IServiceProvider? _) => Brush(0x33EF5350);
        public static object Build_31(IServiceProvider? _) => Brush(0xFFFF9A9A);
        public static object Build_32(IServiceProvider? _) => Brush(0xFF373E47);
        public static object Build_33(IServiceProvider? _) => Brush(0xFF444C56);
        public static object Build_34(IServiceProvider? _) => Brush(0x332F81F7);

        /// <summary>AlignConv: the tutor's messages on the left, the learner's on the right.</summary>
        public static object Build_35(IServiceProvider? _) =>
            new FuncValueConverter<bool, HorizontalAlignment>(isAssistant =>
                isAssistant ? HorizontalAlignment.Left : HorizontalAlignment.Right);

        /// <summary>FlowConv: right-to-left for text written in a right-to-left script.</summary>
        public static object Build_36(IServiceProvider? _) => AiChatPanel.FlowConverter;

        /// <summary>
        /// The message bubble. Without a provider of its own it resolves AlignConv and FlowConv from a
        /// dictionary holding them, as the window's resources do.
        /// </summary>
        public static object Build_37(IServiceProvider? serviceProvider) =>
            XamlContentBuilder.BuildContent(serviceProvider ?? Converters);

        private static readonly IServiceProvider Converters = new ResourceScope(new ResourceDictionary
        {
            ["AlignConv"] = Build_35(null),
            ["FlowConv"] = Build_36(null),
        });
    }
}
