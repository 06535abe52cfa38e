// One Avalonia application and dispatcher for the whole test assembly. With the default per-test isolation the
// dispatcher is reset before each test, and a background thread of the program (the trade panel's footer timer,
// tick and socket handlers) that posts to Dispatcher.UIThread in that moment takes the UI thread: the next test
// then fails at once with PlatformNotSupportedException from Dispatcher.PushFrame (about one run in three).
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]
