/*
 * Builds the tutor chat window in code: brushes are keyed per light and dark theme, and styles and
 * controls pull them by dynamic resource so they follow theme switches. A six-row grid stacks the
 * header, busy bar, topic buttons, message list, error banner and input area. Buttons and the
 * input bind by path to commands and flags on the DataContext.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

using GARVARIA.UI.MarkupExtensions;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Branding;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class AiEducationWindow : Window
{
	/// <summary>
	/// Assigned by InitializeComponent and registered by name, so lookups by name find the same
	/// instances.
	/// </summary>
	internal ScrollViewer ChatScroll;
	internal TextBox InputBox;

	/// <summary>
	/// Resources are assigned before the InputBox binding looks up FlowConv with FindResource,
	/// which searches this window's resources.
	/// </summary>
	private void InitializeComponent()
	{
		Title = BrandInfo.AiAcademyTitle;
		Width = 560.0;
		Height = 720.0;
		MinWidth = 420.0;
		MinHeight = 520.0;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var resources = new ResourceDictionary();

		var light = new ResourceDictionary();
		light.AddDeferred("ChatBg", ChatPalette.LightChatBg);
		light.AddDeferred("ChatHeaderBg", ChatPalette.LightChatHeaderBg);
		light.AddDeferred("ChatBorder", ChatPalette.LightChatBorder);
		light.AddDeferred("ChatText", ChatPalette.LightChatText);
		light.AddDeferred("ChatHint", ChatPalette.LightChatHint);
		light.AddDeferred("ChatAccent", ChatPalette.LightChatAccent);
		light.AddDeferred("ChatAccentText", ChatPalette.LightChatAccentText);
		light.AddDeferred("ChatBubbleAi", ChatPalette.LightChatBubbleAi);
		light.AddDeferred("ChatBubbleAiText", ChatPalette.LightChatBubbleAiText);
		light.AddDeferred("ChatBubbleUser", ChatPalette.LightChatBubbleUser);
		light.AddDeferred("ChatBubbleUserText", ChatPalette.LightChatBubbleUserText);
		light.AddDeferred("ChatInputBg", ChatPalette.LightChatInputBg);
		light.AddDeferred("ChatErrBg", ChatPalette.LightChatErrBg);
		light.AddDeferred("ChatErrText", ChatPalette.LightChatErrText);
		light.AddDeferred("ChatActionHover", ChatPalette.LightChatActionHover);
		light.AddDeferred("ChatActionPressed", ChatPalette.LightChatActionPressed);
		light.AddDeferred("ChatAccentSoft", ChatPalette.LightChatAccentSoft);
		resources.ThemeDictionaries.Add(ThemeVariant.Light, light);

		var dark = new ResourceDictionary();
		dark.AddDeferred("ChatBg", ChatPalette.DarkChatBg);
		dark.AddDeferred("ChatHeaderBg", ChatPalette.DarkChatHeaderBg);
		dark.AddDeferred("ChatBorder", ChatPalette.DarkChatBorder);
		dark.AddDeferred("ChatText", ChatPalette.DarkChatText);
		dark.AddDeferred("ChatHint", ChatPalette.DarkChatHint);
		dark.AddDeferred("ChatAccent", ChatPalette.DarkChatAccent);
		dark.AddDeferred("ChatAccentText", ChatPalette.DarkChatAccentText);
		dark.AddDeferred("ChatBubbleAi", ChatPalette.DarkChatBubbleAi);
		dark.AddDeferred("ChatBubbleAiText", ChatPalette.DarkChatBubbleAiText);
		dark.AddDeferred("ChatBubbleUser", ChatPalette.DarkChatBubbleUser);
		dark.AddDeferred("ChatBubbleUserText", ChatPalette.DarkChatBubbleUserText);
		dark.AddDeferred("ChatInputBg", ChatPalette.DarkChatInputBg);
		dark.AddDeferred("ChatErrBg", ChatPalette.DarkChatErrBg);
		dark.AddDeferred("ChatErrText", ChatPalette.DarkChatErrText);
		dark.AddDeferred("ChatActionHover", ChatPalette.DarkChatActionHover);
		dark.AddDeferred("ChatActionPressed", ChatPalette.DarkChatActionPressed);
		dark.AddDeferred("ChatAccentSoft", ChatPalette.DarkChatAccentSoft);
		resources.ThemeDictionaries.Add(ThemeVariant.Dark, dark);

		resources.AddDeferred("AlignConv", ChatPalette.AlignConverter);
		resources.AddDeferred("FlowConv", ChatPalette.FlowConverter);
		Resources = resources;

		var handCursor = new Cursor(StandardCursorType.Hand);

		Styles.Add(new Style(x => x.OfType<Button>().Class("headerAction"))
		{
			Setters =
			{
				ResourceSetter(TemplatedControl.BackgroundProperty, "ChatInputBg"),
				ResourceSetter(TemplatedControl.ForegroundProperty, "ChatText"),
				ResourceSetter(TemplatedControl.BorderBrushProperty, "ChatBorder"),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
				new Setter(Layoutable.WidthProperty, 30.0),
				new Setter(Layoutable.HeightProperty, 28.0),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(5)),
				new Setter(InputElement.CursorProperty, handCursor),
				new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
				new Setter(Animatable.TransitionsProperty, new Transitions
				{
					new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(120) },
					new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(120) },
				}),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("headerAction").Class(":pointerover"))
		{
			Setters =
			{
				ResourceSetter(TemplatedControl.BackgroundProperty, "ChatActionHover"),
				ResourceSetter(TemplatedControl.BorderBrushProperty, "ChatAccent"),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("headerAction").Class(":pressed"))
		{
			Setters =
			{
				ResourceSetter(TemplatedControl.BackgroundProperty, "ChatActionPressed"),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("headerAction").Class("primary"))
		{
			Setters =
			{
				ResourceSetter(TemplatedControl.BackgroundProperty, "ChatAccentSoft"),
				ResourceSetter(TemplatedControl.BorderBrushProperty, "ChatAccent"),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("send"))
		{
			Setters =
			{
				ResourceSetter(TemplatedControl.BackgroundProperty, "ChatAccent"),
				ResourceSetter(TemplatedControl.ForegroundProperty, "ChatAccentText"),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 8)),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
				new Setter(InputElement.CursorProperty, handCursor),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("mic"))
		{
			Setters =
			{
				ResourceSetter(TemplatedControl.BackgroundProperty, "ChatInputBg"),
				ResourceSetter(TemplatedControl.ForegroundProperty, "ChatText"),
				ResourceSetter(TemplatedControl.BorderBrushProperty, "ChatBorder"),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
				new Setter(InputElement.CursorProperty, handCursor),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("mic").Class("listening"))
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFD43A3A)),
				new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("topic"))
		{
			Setters =
			{
				ResourceSetter(TemplatedControl.BackgroundProperty, "ChatInputBg"),
				ResourceSetter(TemplatedControl.ForegroundProperty, "ChatAccent"),
				ResourceSetter(TemplatedControl.BorderBrushProperty, "ChatBorder"),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
				new Setter(TemplatedControl.FontSizeProperty, 11.0),
				new Setter(InputElement.CursorProperty, handCursor),
			}
		});
		Styles.Add(new Style(x => x.OfType<TextBox>().Class("chatInput"))
		{
			Setters =
			{
				ResourceSetter(TemplatedControl.BackgroundProperty, "ChatInputBg"),
				ResourceSetter(TemplatedControl.ForegroundProperty, "ChatText"),
				ResourceSetter(TemplatedControl.BorderBrushProperty, "ChatBorder"),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
				new Setter(TextBox.AcceptsReturnProperty, true),
				new Setter(TextBox.TextWrappingProperty, TextWrapping.Wrap),
				new Setter(Layoutable.MaxHeightProperty, 120.0),
			}
		});
		Styles.Add(new Style(x => x.OfType<TextBlock>().Class("chatTimestamp"))
		{
			Setters =
			{
				ResourceSetter(TextBlock.ForegroundProperty, "ChatHint"),
				new Setter(TextBlock.FontSizeProperty, 9.0),
			}
		});

		var root = new Border();
		BindResource(root, Border.BackgroundProperty, "ChatBg");
		Content = root;

		var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto") };
		root.Child = layout;

		// Header
		var header = new Border
		{
			BorderThickness = new Thickness(0, 0, 0, 1),
			Padding = new Thickness(16, 14, 16, 14),
		};
		Grid.SetRow(header, 0);
		BindResource(header, Border.BackgroundProperty, "ChatHeaderBg");
		BindResource(header, Border.BorderBrushProperty, "ChatBorder");
		layout.Children.Add(header);

		var headerGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
		header.Child = headerGrid;

		var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
		Grid.SetRow(titleRow, 0);
		headerGrid.Children.Add(titleRow);

		var badge = new Border
		{
			Width = 34.0,
			Height = 34.0,
			CornerRadius = new CornerRadius(9),
			BorderThickness = new Thickness(1),
			Margin = new Thickness(0, 0, 10, 0),
			Child = new TextBlock
			{
				Text = "🎓",
				FontSize = 17.0,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			},
		};
		Grid.SetColumn(badge, 0);
		BindResource(badge, Border.BackgroundProperty, "ChatAccentSoft");
		BindResource(badge, Border.BorderBrushProperty, "ChatAccent");
		titleRow.Children.Add(badge);

		var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(titleStack, 1);
		titleRow.Children.Add(titleStack);

		var titleText = new TextBlock
		{
			Text = BrandInfo.AiAcademyTitle,
			FontWeight = FontWeight.SemiBold,
			FontSize = 13.0,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		BindResource(titleText, TextBlock.ForegroundProperty, "ChatText");
		titleStack.Children.Add(titleText);

		var subtitleText = new TextBlock
		{
			Text = "Forex TA tutor · ask in any language",
			FontSize = 10.0,
			FontWeight = FontWeight.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		BindResource(subtitleText, TextBlock.ForegroundProperty, "ChatAccent");
		titleStack.Children.Add(subtitleText);

		var actions = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6.0,
			Margin = new Thickness(44, 10, 0, 0),
		};
		Grid.SetRow(actions, 1);
		headerGrid.Children.Add(actions);

		var speakButton = new Button();
		speakButton.Classes.Add("headerAction");
		speakButton.Classes.Add("primary");
		ToolTip.SetTip(speakButton, "Read replies aloud");
		speakButton.Bind(Button.CommandProperty, new Binding("ToggleSpeechCommand"));
		var speakIcons = new Panel();
		var speakOnIcon = new ContentControl { Content = Icon("volume_audio") };
		speakOnIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSpeechEnabled"));
		speakIcons.Children.Add(speakOnIcon);
		var speakOffIcon = new ContentControl { Content = Icon("volume_mute") };
		speakOffIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsSpeechEnabled"));
		speakIcons.Children.Add(speakOffIcon);
		speakButton.Content = speakIcons;
		actions.Children.Add(speakButton);

		var clearButton = new Button();
		clearButton.Classes.Add("headerAction");
		ToolTip.SetTip(clearButton, "Clear conversation");
		clearButton.Bind(Button.CommandProperty, new Binding("ClearCommand"));
		clearButton.Content = new ContentControl { Content = Icon("trash") };
		actions.Children.Add(clearButton);

		var settingsButton = new Button();
		settingsButton.Classes.Add("headerAction");
		ToolTip.SetTip(settingsButton, "AI settings");
		settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettingsCommand"));
		settingsButton.Content = new ContentControl { Content = Icon("settings") };
		actions.Children.Add(settingsButton);

		// Busy indicator
		var progress = new ProgressBar
		{
			IsIndeterminate = true,
			Height = 2.0,
		};
		Grid.SetRow(progress, 1);
		progress.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
		BindResource(progress, TemplatedControl.ForegroundProperty, "ChatAccent");
		BindResource(progress, TemplatedControl.BackgroundProperty, "ChatHeaderBg");
		layout.Children.Add(progress);

		// Topic shortcuts
		var topicsBorder = new Border { Padding = new Thickness(16, 10, 16, 4) };
		Grid.SetRow(topicsBorder, 2);
		BindResource(topicsBorder, Border.BackgroundProperty, "ChatBg");
		layout.Children.Add(topicsBorder);

		var topics = new WrapPanel();
		topicsBorder.Child = topics;
		topics.Children.Add(TopicButton("🕯 Candlestick patterns",
			"Teach me the most important candlestick patterns in forex, with how to read and use each."));
		topics.Children.Add(TopicButton("📈 Support & Resistance",
			"Explain support and resistance and market structure, and how to draw and trade them."));
		topics.Children.Add(TopicButton("📊 RSI",
			"Teach me the RSI indicator: how it is calculated, how to read it, divergences, and pitfalls."));
		topics.Children.Add(TopicButton("🌀 MACD",
			"Teach me the MACD indicator: components, crossovers, histogram, and how to use it."));
		topics.Children.Add(TopicButton("📐 Fibonacci",
			"Teach me Fibonacci retracements and extensions and how to apply them in forex."));
		topics.Children.Add(TopicButton("🎯 Risk management",
			"Teach me risk management and position sizing theory for technical trading, with worked examples."));

		// Conversation
		ChatScroll = new ScrollViewer
		{
			Name = "ChatScroll",
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
		Grid.SetRow(ChatScroll, 3);
		layout.Children.Add(ChatScroll);

		var messages = new ItemsControl
		{
			// The padding sits on the list: a ScrollViewer's own Padding makes wrapped text overrun the viewport.
			Margin = new Thickness(16, 12, 20, 34),
			ItemTemplate = new FuncDataTemplate<ChatMessage>((message, _) => (Control)ChatPalette.MessageBubble(null)),
		};
		messages.Bind(ItemsControl.ItemsSourceProperty, new Binding("Messages"));
		ChatScroll.Content = messages;

		// Error banner
		var errorBorder = new Border
		{
			Margin = new Thickness(16, 0, 16, 0),
			Padding = new Thickness(12, 8, 12, 8),
			CornerRadius = new CornerRadius(6),
		};
		Grid.SetRow(errorBorder, 4);
		BindResource(errorBorder, Border.BackgroundProperty, "ChatErrBg");
		errorBorder.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
		layout.Children.Add(errorBorder);

		var errorText = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			FontSize = 11.0,
		};
		errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
		BindResource(errorText, TextBlock.ForegroundProperty, "ChatErrText");
		errorBorder.Child = errorText;

		// Input area
		var inputBorder = new Border
		{
			BorderThickness = new Thickness(0, 1, 0, 0),
			Padding = new Thickness(16, 12, 16, 20),
		};
		Grid.SetRow(inputBorder, 5);
		BindResource(inputBorder, Border.BackgroundProperty, "ChatHeaderBg");
		BindResource(inputBorder, Border.BorderBrushProperty, "ChatBorder");
		layout.Children.Add(inputBorder);

		var inputStack = new StackPanel { Spacing = 6.0 };
		inputBorder.Child = inputStack;

		var listeningText = new TextBlock
		{
			Text = "🎤 Listening… click the mic again to send",
			FontSize = 10.0,
			FontWeight = FontWeight.SemiBold,
		};
		BindResource(listeningText, TextBlock.ForegroundProperty, "ChatAccent");
		listeningText.Bind(Visual.IsVisibleProperty, new Binding("IsListening"));
		inputStack.Children.Add(listeningText);

		var transcribingText = new TextBlock
		{
			Text = "📝 Transcribing your voice…",
			FontSize = 10.0,
		};
		BindResource(transcribingText, TextBlock.ForegroundProperty, "ChatHint");
		transcribingText.Bind(Visual.IsVisibleProperty, new Binding("IsTranscribing"));
		inputStack.Children.Add(transcribingText);

		var inputGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
		inputStack.Children.Add(inputGrid);

		InputBox = new TextBox
		{
			Name = "InputBox",
			Watermark = "Ask about forex technical analysis…",
		};
		Grid.SetColumn(InputBox, 0);
		InputBox.Classes.Add("chatInput");
		MultilingualInputScope.SetAllow(InputBox, true);
		InputBox.Bind(Visual.FlowDirectionProperty, new Binding("InputText")
		{
			Converter = this.FindResource("FlowConv") as IValueConverter,
		});
		InputBox.Bind(TextBox.TextProperty, new Binding("InputText") { Mode = BindingMode.TwoWay });
		// Tunnelling, so Enter arrives before the TextBox turns it into a new line (AcceptsReturn).
		InputBox.AddHandler(KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
		InputBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsSending"));
		inputGrid.Children.Add(InputBox);

		var micButton = new Button
		{
			Margin = new Thickness(8, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Stretch,
		};
		Grid.SetColumn(micButton, 1);
		micButton.Classes.Add("mic");
		micButton.BindClass("listening", new Binding("IsListening"), null);
		ToolTip.SetTip(micButton, "Speak to the tutor");
		micButton.Bind(Button.CommandProperty, new Binding("ToggleListeningCommand"));
		micButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsSending"));
		var micIcons = new Panel();
		var micIdleIcon = new TextBlock { Text = "🎤" };
		micIdleIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsListening"));
		micIcons.Children.Add(micIdleIcon);
		var micStopIcon = new TextBlock { Text = "⏹" };
		micStopIcon.Bind(Visual.IsVisibleProperty, new Binding("IsListening"));
		micIcons.Children.Add(micStopIcon);
		micButton.Content = micIcons;
		inputGrid.Children.Add(micButton);

		var sendButton = new Button
		{
			Content = "Send",
			Margin = new Thickness(8, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Stretch,
		};
		Grid.SetColumn(sendButton, 2);
		sendButton.Classes.Add("send");
		sendButton.Bind(Button.CommandProperty, new Binding("SendCommand"));
		sendButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsSending"));
		inputGrid.Children.Add(sendButton);

		var nameScope = new NameScope();
		nameScope.Register("ChatScroll", ChatScroll);
		nameScope.Register("InputBox", InputBox);
		NameScope.SetNameScope(this, nameScope);
		nameScope.Complete();
	}

	private static Button TopicButton(string content, string prompt)
	{
		var button = new Button
		{
			Margin = new Thickness(0, 0, 6, 6),
			Content = content,
			CommandParameter = prompt,
		};
		button.Classes.Add("topic");
		// Bound by name, so the command resolves against whatever DataContext the window holds;
		// the prompt reaches it as CommandParameter.
		button.Bind(Button.CommandProperty, new Binding("AskTopicCommand"));
		return button;
	}

	/// <summary>
	/// The dynamic resource keeps the setter tied to the key, so the brush changes when the theme
	/// variant switches.
	/// </summary>
	private static Setter ResourceSetter(AvaloniaProperty property, string key)
	{
		return new Setter(property, new DynamicResourceExtension(key));
	}

	/// <summary>
	/// Does the same as ResourceSetter, but on one control instead of through a style.
	/// </summary>
	private static void BindResource(Control control, AvaloniaProperty property, string key)
	{
		control.Bind(property, new DynamicResourceExtension(key));
	}

	/// <summary>
	/// Resolves the named icon at size 16 with no service provider.
	/// </summary>
	private static object Icon(string name)
	{
		return new SvgIconExtension(name) { Size = 16.0 }.ProvideValue(null);
	}
}
