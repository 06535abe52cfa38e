/*
 * Shows a fixed-size, chromeless update prompt for an available release and drives the download
 * and install through the shared UpdateService instance. The constructor builds the whole visual
 * tree in code and keeps references to the parts that change later. ApplyTheme recolours those
 * parts, both at startup and whenever the theme service reports a change. The update button
 * subscribes to the service's progress, status and error events for the length of one download,
 * then hands off to the installer and shuts the application down. A mandatory update blocks every
 * close path except the exit button, which uses the `_allowClose` flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Interface;

namespace GARVARIA.Application.Update;

public class UpdateWindow : Window
{
    /// <summary>
    /// Palette colours must stay in "#RRGGBB" form, because AddReleaseNote builds a tinted
    /// background by replacing the leading '#' with "#1F".
    /// </summary>
    private const string Accent = "#2F81F7";
    private const string Success = "#1A7F37";
    private const string Error = "#CF222E";
    private const string Warning = "#BF8700";
    private readonly StackPanel _buttonPanel;
    private readonly Border _errorPanel;
    private readonly TextBlock _errorText;
    private readonly Border _headerBorder;
    private readonly Button _laterButton;
    private readonly Border _notesContainer;
    private readonly TextBlock _notesTitle;
    private readonly Border _outerBorder;
    private readonly ProgressBar _progressBar;
    private readonly Border _progressTrack;
    private readonly StackPanel _progressPanel;
    private readonly TextBlock _progressText;
    private readonly TextBlock _speedText;
    private readonly TextBlock _statusText;
    private readonly TextBlock _subtitleText;
    private readonly IThemeService? _themeService;
    private readonly TextBlock _titleText;
    private readonly Button _updateButton;
    private readonly UpdateInfo _updateInfo;
    /// <summary>
    /// Every release-note text block is recorded here and in `_noteDetails` so ApplyTheme can
    /// recolour notes that are not held in fields of their own.
    /// </summary>
    private readonly List<TextBlock> _noteTexts = new();
    private readonly List<TextBlock> _noteDetails = new();
    /// <summary>
    /// Checked by the Closing handler, which cancels the close of a mandatory-update window unless
    /// this flag has been set first.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Non-null only while UpdateButton_Click is running; the Closing handler uses that to pick its
    /// message and to cancel a running download.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Stays at DateTime.MinValue until the first download starts, and OnDownloadProgress shows no
    /// speed while it still holds that value.
    /// </summary>
    private DateTime _downloadStartTime;

    public UpdateWindow(UpdateInfo updateInfo, IThemeService? themeService = null)
    {
        _updateInfo = updateInfo;
        _themeService = themeService;
        Title = $"{Brand.DisplayName} Software Update";
        Width = 540;
        Height = 620;
        MinWidth = 540;
        MaxWidth = 540;
        MinHeight = 620;
        MaxHeight = 620;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The window draws no system chrome and has a transparent background, so `_outerBorder`
        // supplies the visible frame, corners and shadow, and the header border acts as the title
        // bar.
        SystemDecorations = SystemDecorations.BorderOnly;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.AcrylicBlur };
        Background = Brushes.Transparent;
        FontFamily = new FontFamily("Manrope");

        // With no theme service the window always uses the light palette and never receives theme
        // updates.
        var isDark = _themeService?.IsDarkMode ?? false;

        _outerBorder = new Border
        {
            Margin = new Thickness(6),
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1.2),
            BoxShadow = new BoxShadows(new BoxShadow
            {
                Blur = 42,
                OffsetY = 14,
                Color = Avalonia.Media.Color.Parse("#352A3A5C")
            })
        };

        // Row 0 is the fixed 52-pixel header; row 1 holds the main content. OnThemeChanged finds
        // the content grid at index 1 of this grid, so the order in which children are added
        // matters.
        var windowLayout = new Grid
        {
            RowDefinitions = new RowDefinitions("52,*")
        };

        _headerBorder = new Border
        {
            [Grid.RowProperty] = 0,
            Padding = new Thickness(20, 0),
            CornerRadius = new CornerRadius(18, 18, 0, 0)
        };
        // With no system title bar, pressing the left button on the header starts a native window
        // drag.
        _headerBorder.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        var headerLayout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var headerIcon = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(9),
            Background = Brush("#1F2F81F7"),
            Child = new TextBlock
            {
                Text = "↑",
                FontSize = 17,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(Accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var headerTitle = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Text = "SOFTWARE UPDATE",
            Margin = new Thickness(11, 0, 0, 0),
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };

        var closeButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            Content = new TextBlock
            {
                Text = "×",
                FontSize = 17,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            },
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The header close button shares the later-button handler, so it reminds later or exits
        // the application just as that button does. It is never disabled during a download, which
        // makes it the way to cancel one.
        closeButton.Click += LaterButton_Click;

        headerLayout.Children.Add(headerIcon);
        headerLayout.Children.Add(headerTitle);
        headerLayout.Children.Add(closeButton);
        _headerBorder.Child = headerLayout;

        // Rows: 0 version summary, 1 divider, 2 release notes (star row, so it takes the leftover
        // height and scrolls), 3 warning, error and progress messages, 4 buttons.
        var content = new Grid
        {
            [Grid.RowProperty] = 1,
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(26, 24, 26, 22)
        };

        var topLayout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var updateIcon = new Border
        {
            Width = 58,
            Height = 58,
            CornerRadius = new CornerRadius(16),
            Background = Brush("#1F2F81F7"),
            Child = new TextBlock
            {
                Text = "↑",
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(Accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        _titleText = new TextBlock
        {
            Text = "A new version is available",
            FontSize = 19,
            FontWeight = FontWeight.Bold
        };

        _subtitleText = new TextBlock
        {
            Text = $"Version {updateInfo.Version}  ·  {updateInfo.FileSizeFormatted}",
            FontSize = 11
        };

        var currentVersionText = new TextBlock
        {
            Text = $"Current version: {UpdateService.Instance.CurrentVersion}",
            FontSize = 10,
            Opacity = 0.78
        };

        var textPanel = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(16, 0, 0, 0),
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // OnThemeChanged reaches currentVersionText as child 2 of this panel, and the panel as
        // child 1 of topLayout, so reordering these Add calls breaks its casts.
        textPanel.Children.Add(_titleText);
        textPanel.Children.Add(_subtitleText);
        textPanel.Children.Add(currentVersionText);
        topLayout.Children.Add(updateIcon);
        topLayout.Children.Add(textPanel);
        content.Children.Add(topLayout);

        // The divider gets its colour only from ApplyTheme; OnThemeChanged looks it up as child 1
        // of the content grid.
        var divider = new Border
        {
            [Grid.RowProperty] = 1,
            Height = 1,
            Margin = new Thickness(0, 22, 0, 18)
        };
        content.Children.Add(divider);

        _notesContainer = new Border
        {
            [Grid.RowProperty] = 2,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 16),
            Margin = new Thickness(0, 18, 0, 0)
        };

        var notesLayout = new StackPanel { Spacing = 10 };

        _notesTitle = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(updateInfo.ReleaseNotesPeriodText)
                ? "WHAT'S NEW"
                : "WHAT'S NEW  ·  " + updateInfo.ReleaseNotesPeriodText.ToUpperInvariant(),
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        notesLayout.Children.Add(_notesTitle);

        // An empty notes list is replaced by one generic entry. Its "improvement" category matches
        // no named arm in AddReleaseNote, so it gets the Warning colour.
        var notes = updateInfo.ReleaseNotes.Count > 0
            ? updateInfo.ReleaseNotes
            : new List<ReleaseNoteItem>
            {
                new ReleaseNoteItem
                {
                    Category = "improvement",
                    Text = "Performance improvements and stability fixes."
                }
            };

        // Notes must be added before ApplyTheme runs at the end of the constructor, so their text
        // blocks are already in the lists it recolours.
        foreach (var note in notes)
            AddReleaseNote(notesLayout, note);

        _notesContainer.Child = new ScrollViewer
        {
            Content = notesLayout,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        content.Children.Add(_notesContainer);

        var messagesStack = new StackPanel
        {
            [Grid.RowProperty] = 3,
            Spacing = 10,
            Margin = new Thickness(0, 14, 0, 0)
        };

        // Mandatory updates get a permanent warning above the error and progress areas.
        if (updateInfo.Mandatory)
        {
            messagesStack.Children.Add(CreateMessagePanel(
                "!",
                "This update is required to continue using the platform.",
                Warning,
                "#1FBF8700"));
        }

        _errorText = new TextBlock
        {
            FontSize = 11,
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap
        };

        // Builds the error panel with an empty message, then swaps the message TextBlock at child
        // index 1 for `_errorText`, so ShowError can change the text later through a field.
        // CreateMessagePanel always returns a Grid child, so the swap always happens.
        _errorPanel = CreateMessagePanel("!", string.Empty, Error, "#1FCF222E");
        if (_errorPanel.Child is Grid errorPanelContent)
        {
            errorPanelContent.Children.RemoveAt(1);
            _errorText.SetValue(Grid.ColumnProperty, 1);
            errorPanelContent.Children.Add(_errorText);
        }

        // The error panel stays hidden until ShowError makes it visible; each new download attempt
        // hides it again.
        _errorPanel.IsVisible = false;
        messagesStack.Children.Add(_errorPanel);

        _progressPanel = new StackPanel
        {
            Spacing = 8,
            IsVisible = false
        };

        _statusText = new TextBlock
        {
            Text = "Preparing download...",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };

        // The track clips the progress bar to its rounded 8-pixel shape and supplies the unfilled
        // background colour through ApplyTheme.
        _progressTrack = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true
        };

        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Foreground = Brush(Accent)
        };
        _progressTrack.Child = _progressBar;

        var progressMeta = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        _progressText = new TextBlock
        {
            Text = "0%",
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = Brush(Accent)
        };
        _speedText = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 10,
            Opacity = 0.75
        };
        progressMeta.Children.Add(_progressText);
        progressMeta.Children.Add(_speedText);

        _progressPanel.Children.Add(_statusText);
        _progressPanel.Children.Add(_progressTrack);
        _progressPanel.Children.Add(progressMeta);
        messagesStack.Children.Add(_progressPanel);
        content.Children.Add(messagesStack);

        _buttonPanel = new StackPanel
        {
            [Grid.RowProperty] = 4,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 18, 0, 0)
        };

        // For a mandatory update the secondary button exits the application instead of deferring,
        // and its width grows from 126 to 132 to fit the longer label.
        _laterButton = CreateButton(
            updateInfo.Mandatory ? "Exit Application" : "Remind Me Later",
            primary: false,
            updateInfo.Mandatory ? 132 : 126);

        _updateButton = CreateButton("Download & Install", primary: true, 148);
        (_updateButton.IsDefault, _laterButton.IsCancel) = (true, true);

        _laterButton.Click += LaterButton_Click;
        _updateButton.Click += UpdateButton_Click;
        _buttonPanel.Children.Add(_laterButton);
        _buttonPanel.Children.Add(_updateButton);
        content.Children.Add(_buttonPanel);

        windowLayout.Children.Add(_headerBorder);
        windowLayout.Children.Add(content);
        _outerBorder.Child = windowLayout;
        Content = _outerBorder;

        // The header title, close button, version text and divider are locals, so they are passed
        // in here; OnThemeChanged later finds them again by walking the tree.
        ApplyTheme(isDark, headerTitle, closeButton, currentVersionText, divider);

        if (_themeService != null)
            _themeService.ThemeChanged += OnThemeChanged;

        // A mandatory update cannot be closed by any path that leaves `_allowClose` false. The
        // cancelled close shows a message that depends on whether a download is running. Any other
        // close cancels a running download.
        Closing += (_, e) =>
        {
            if (_updateInfo.Mandatory && !_allowClose)
            {
                e.Cancel = true;
                ShowError(_downloadCts != null
                    ? "The required update is still in progress."
                    : "Install the required update or exit the application.");
                return;
            }

            if (_downloadCts is { IsCancellationRequested: false })
                _downloadCts.Cancel();
        };

        // Unsubscribing on close stops the theme service from holding a reference to the closed
        // window and calling back into it.
        Closed += (_, _) =>
        {
            if (_themeService != null)
                _themeService.ThemeChanged -= OnThemeChanged;
        };
    }

    /// <summary>
    /// Set to true only when a non-mandatory prompt is dismissed through the later or close button,
    /// so the caller can tell that choice apart from other ways the window closed.
    /// </summary>
    public bool RemindLaterRequested { get; private set; }

    /// <summary>
    /// Accepts "#RRGGBB" or "#AARRGGBB" strings and builds a new brush on every call, so recoloured
    /// elements never share brush instances.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new(Avalonia.Media.Color.Parse(color));

    private void AddReleaseNote(StackPanel panel, ReleaseNoteItem note)
    {
        var textBlock = new TextBlock
        {
            Text = note.Text,
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap
        };
        _noteTexts.Add(textBlock);

        var textPanel = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 2
        };
        textPanel.Children.Add(textBlock);

        // Detail lines are added only when the note reports one. They are kept in their own list
        // so ApplyTheme can give them the muted colour.
        if (note.HasDetail)
        {
            var detailBlock = new TextBlock
            {
                Text = note.Detail,
                FontSize = 10.5,
                LineHeight = 15,
                TextWrapping = TextWrapping.Wrap
            };
            _noteDetails.Add(detailBlock);
            textPanel.Children.Add(detailBlock);
        }

        // "feature" maps to Accent, "fix" to Success, and every other category, including unknown
        // ones, to Warning.
        var color = note.Category switch
        {
            "feature" => Accent,
            "fix" => Success,
            _ => Warning
        };

        var itemLayout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,*")
        };
        // The badge is 66 pixels wide inside a 76-pixel column, which leaves a 10-pixel gap before
        // the text. Its tint comes from the category colour with alpha 1F: for "feature", "#1F" +
        // "2F81F7" gives "#1F2F81F7", about 12% opacity (31 of 255).
        itemLayout.Children.Add(new Border
        {
            Width = 66,
            Height = 20,
            CornerRadius = new CornerRadius(6),
            Background = Brush("#1F" + color[1..]),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = note.CategoryLabel,
                FontSize = 8,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(color),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        itemLayout.Children.Add(textPanel);
        panel.Children.Add(itemLayout);
    }

    /// <summary>
    /// Produces a bordered panel whose grid holds the icon at child index 0 and the message at
    /// index 1. The constructor relies on that index when it swaps in the error text.
    /// </summary>
    private static Border CreateMessagePanel(
        string icon,
        string message,
        string foreground,
        string background)
    {
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        layout.Children.Add(new TextBlock
        {
            Text = icon,
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = Brush(foreground),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        layout.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Text = message,
            FontSize = 11,
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush(foreground),
            VerticalAlignment = VerticalAlignment.Center
        });

        return new Border
        {
            Padding = new Thickness(13, 10),
            Background = Brush(background),
            BorderBrush = Brush(foreground),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Child = layout
        };
    }

    /// <summary>
    /// Primary buttons are filled with Accent and white text and have no border. Secondary buttons
    /// are transparent with a 1-pixel border and a null foreground, which ApplyTheme fills in.
    /// </summary>
    private static Button CreateButton(string text, bool primary, double minWidth)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = minWidth,
            Height = 36,
            Padding = new Thickness(18, 0),
            CornerRadius = new CornerRadius(9),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = primary ? Brush(Accent) : Brushes.Transparent,
            Foreground = primary ? Brushes.White : null,
            BorderThickness = primary ? new Thickness(0) : new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        return button;
    }

    private void OnThemeChanged()
    {
        // The theme event may be raised off the UI thread, so the recolour is posted to the
        // dispatcher. The header title, close button, version text and divider are found again by
        // fixed child indexes that match the order used in the constructor.
        Dispatcher.UIThread.Post(() =>
        {
            var content = (Grid)_outerBorder.Child!;
            var header = (Grid)_headerBorder.Child!;
            var title = (TextBlock)header.Children[1];
            var closeButton = (Button)header.Children[2];
            var mainContent = (Grid)content.Children[1];
            var topLayout = (Grid)mainContent.Children[0];
            var messageStack = (StackPanel)topLayout.Children[1];
            var currentVersionText = (TextBlock)messageStack.Children[2];
            var divider = (Border)mainContent.Children[1];
            ApplyTheme(_themeService?.IsDarkMode ?? false, title, closeButton, currentVersionText, divider);
        });
    }

    private void ApplyTheme(
        bool isDark,
        TextBlock headerTitle,
        Button closeButton,
        TextBlock currentVersionText,
        Border divider)
    {
        // Eight-digit values are #AARRGGBB, so the surface, header, border and note backgrounds
        // are partly transparent over the acrylic blur.
        var surface = isDark ? "#E81C2128" : "#F5F0F4F8";
        var header = isDark ? "#E822272E" : "#E8E8EDF5";
        var border = isDark ? "#66444C56" : "#88FFFFFF";
        var primary = isDark ? "#F0F6FC" : "#1C2B44";
        var muted = isDark ? "#9AA8BA" : "#667892";
        var noteBackground = isDark ? "#B0161B22" : "#B8FFFFFF";

        _outerBorder.Background = Brush(surface);
        _outerBorder.BorderBrush = Brush(border);
        _headerBorder.Background = Brush(header);
        headerTitle.Foreground = Brush(primary);
        closeButton.Background = Brush(isDark ? "#2230363D" : "#22FFFFFF");
        if (closeButton.Content is TextBlock closeText)
            closeText.Foreground = Brush(isDark ? "#C9D1D9" : "#555555");
        _titleText.Foreground = Brush(primary);
        _subtitleText.Foreground = Brush(muted);
        currentVersionText.Foreground = Brush(muted);
        divider.Background = Brush(isDark ? "#4430363D" : "#447A8BA8");
        _notesContainer.Background = Brush(noteBackground);
        _notesContainer.BorderBrush = Brush(border);
        _notesTitle.Foreground = Brush(primary);
        foreach (var text in _noteTexts)
            text.Foreground = Brush(primary);
        foreach (var text in _noteDetails)
            text.Foreground = Brush(muted);
        _statusText.Foreground = Brush(primary);
        _speedText.Foreground = Brush(muted);
        _progressTrack.Background = Brush(isDark ? "#30363D" : "#D8E0EA");
        // Error text keeps the fixed Error red in both themes; only neutral elements change.
        _errorText.Foreground = Brush(Error);
        _laterButton.Foreground = Brush(primary);
        _laterButton.BorderBrush = Brush(border);
        // Resetting the background keeps the secondary button transparent after the theme changes.
        _laterButton.Background = Brushes.Transparent;
    }

    /// <summary>
    /// An async void handler, so every failure is caught here and turned into an on-screen message
    /// and a retry state rather than escaping to the dispatcher. The buttons are disabled first so
    /// a second click cannot start a parallel download.
    /// </summary>
    private async void UpdateButton_Click(object? sender, RoutedEventArgs e)
    {
        _updateButton.IsEnabled = false;
        _laterButton.IsEnabled = false;
        _errorPanel.IsVisible = false;
        _progressPanel.IsVisible = true;

        // Created before the await so that the Closing handler and LaterButton_Click can cancel
        // the download while it is running.
        _downloadCts = new CancellationTokenSource();
        _downloadStartTime = DateTime.Now;

        // These subscriptions last only for this attempt; the finally block removes them, so
        // retries never register the handlers twice.
        UpdateService.Instance.DownloadProgressChanged += OnDownloadProgress;
        UpdateService.Instance.StatusChanged += OnStatusChanged;
        UpdateService.Instance.ErrorOccurred += OnError;

        try
        {
            _statusText.Text = "Downloading update...";
            _updateButton.Content = "Downloading...";

            // A null result returns the window to its retry state without a message of its own.
            // Any explanation has to come from the service's ErrorOccurred event through OnError.
            if (await UpdateService.Instance.DownloadUpdateAsync(_downloadCts.Token) == null)
            {
                ResetUI();
                return;
            }

            _statusText.Text = "Launching installer...";
            _progressBar.Value = 100;
            _progressText.Text = "Ready";
            _speedText.Text = string.Empty;
            // Hiding the buttons after a successful download stops another attempt while the
            // installer is being launched.
            _buttonPanel.IsVisible = false;

            // The short pause lets the 100% "Ready" state render before control passes to the
            // installer.
            await System.Threading.Tasks.Task.Delay(400);

            // Callback handed to ApplyUpdate. It posts the application shutdown to the UI thread,
            // whichever thread it is invoked from.
            void OnInstallerReady()
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (Avalonia.Application.Current?.ApplicationLifetime
                        is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                    {
                        desktop.Shutdown();
                    }
                });
            }

            // When ApplyUpdate returns true, the buttons stay hidden and the window waits for the
            // callback to shut the application down.
            if (!UpdateService.Instance.ApplyUpdate(OnInstallerReady))
            {
                ShowError("Could not launch the installer. Please try again.");
                ResetUI();
            }
        }
        catch (OperationCanceledException)
        {
            ShowError("The download was cancelled.");
            ResetUI();
        }
        catch (HttpRequestException)
        {
            ShowError("The update could not be downloaded. Check your connection and try again.");
            ResetUI();
        }
        catch (Exception)
        {
            ShowError("An unexpected error occurred while preparing the update.");
            ResetUI();
        }
        finally
        {
            // Runs on every outcome. Clearing `_downloadCts` turns LaterButton_Click's cancel into
            // a no-op and changes the Closing message from "in progress" to the install-or-exit
            // prompt.
            UpdateService.Instance.DownloadProgressChanged -= OnDownloadProgress;
            UpdateService.Instance.StatusChanged -= OnStatusChanged;
            UpdateService.Instance.ErrorOccurred -= OnError;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    /// Progress is a percentage from 0 to 100. Speed is the average since the download started,
    /// estimated from the advertised file size rather than from the bytes actually received.
    /// </summary>
    private void OnDownloadProgress(int progress)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _progressBar.Value = progress;
            _progressText.Text = $"{progress}%";

            // A null platform entry or a zero file size makes the lifted comparison false, so the
            // speed text is left unchanged.
            if (_downloadStartTime != DateTime.MinValue &&
                _updateInfo.CurrentPlatformInfo?.FileSize > 0)
            {
                var elapsed = (DateTime.Now - _downloadStartTime).TotalSeconds;
                if (elapsed > 0)
                {
                    // Example: a FileSize of 52,428,800 bytes at 40% gives 20,971,520 bytes; after
                    // 8 seconds that is 2,621,440 B/s. This is at least 1,048,576, so it shows as
                    // "2.5 MB/s". From 1,024 up to that limit it shows whole KB/s, below 1,024
                    // whole B/s.
                    var bytesDownloaded = (long)(_updateInfo.CurrentPlatformInfo.FileSize * progress / 100d);
                    var speed = bytesDownloaded / elapsed;
                    _speedText.Text = speed >= 1024 * 1024
                        ? $"{speed / (1024 * 1024):F1} MB/s"
                        : speed >= 1024
                            ? $"{speed / 1024:F0} KB/s"
                            : $"{speed:F0} B/s";
                }
            }
        });
    }

    private void OnStatusChanged(string status)
    {
        // Service events may come from a background thread, so each UI change is posted to the
        // dispatcher.
        Dispatcher.UIThread.Post(() => _statusText.Text = status);
    }

    private void OnError(string error)
    {
        Dispatcher.UIThread.Post(() => ShowError(error));
    }

    /// <summary>
    /// Updates controls directly, so it must run on the UI thread; OnError posts to the dispatcher
    /// before calling it for that reason.
    /// </summary>
    private void ShowError(string message)
    {
        _errorText.Text = message;
        _errorPanel.IsVisible = true;
    }

    private void ResetUI()
    {
        // Posted to the dispatcher, so the reset runs after the current handler returns rather
        // than immediately. It relabels the update button "Try Again" and shows the button row
        // again if a successful download had hidden it.
        Dispatcher.UIThread.Post(() =>
        {
            _updateButton.IsEnabled = true;
            _updateButton.Content = "Try Again";
            _updateButton.Background = Brush(Accent);
            _laterButton.IsEnabled = true;
            _progressPanel.IsVisible = false;
            _buttonPanel.IsVisible = true;
        });
    }

    private void LaterButton_Click(object? sender, RoutedEventArgs e)
    {
        // Cancels a running download, which makes UpdateButton_Click catch
        // OperationCanceledException and clean up in its finally block.
        _downloadCts?.Cancel();

        if (_updateInfo.Mandatory)
        {
            // `_allowClose` must be set before Shutdown, so the Closing handler lets this window
            // close instead of cancelling it.
            _allowClose = true;
            if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
            return;
        }

        // Both flags are set before Close so the Closing handler allows the close and the caller
        // can read the choice afterwards.
        RemindLaterRequested = true;
        _allowClose = true;
        Close();
    }
}
