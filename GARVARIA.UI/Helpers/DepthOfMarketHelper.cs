/*
 * Opens a depth-of-market window for a trading symbol, shown pinned to the main window through
 * WindowPinningHelper. Lookup by name finds the symbol in the SymbolsViewModel reached through the
 * main window's visual tree. A missing symbol, view model or window, or any exception, makes the
 * call do nothing.
 */
using GARVARIA.Domain.Models;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using System;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using Avalonia;
using Avalonia.Controls;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// 深度市场助手类
/// 提供显示深度市场窗口的功能
/// </summary>
public static class DepthOfMarketHelper
{
    /// <summary>
    /// 打开指定品种的深度市场窗口
    /// </summary>
    /// <param name="symbol">交易品种</param>
    public static void OpenForSymbol(MarketSymbol symbol)
    {
        // A null symbol and a symbol with an empty code are both ignored.
        if (symbol == null || string.IsNullOrEmpty(symbol.Symbol))
            return;

        try
        {
            // A new window instance is built on every call.
            WindowPinningHelper.ShowPinnedToMain(new DepthOfMarketWindow(symbol));
        }
#pragma warning disable CS0168
        catch (Exception ex)
#pragma warning restore CS0168
        {
        }
    }

    /// <summary>
    /// 打开指定品种名称的深度市场窗口
    /// </summary>
    /// <param name="symbolName">交易品种名称</param>
    public static void OpenForSymbolName(string symbolName)
    {
        if (string.IsNullOrEmpty(symbolName))
            return;

        var symbolsViewModel = GetSymbolsViewModel();
        if (symbolsViewModel == null)
            return;

        // The name match ignores case and the first match wins; a null Symbols list yields null.
        var symbol = symbolsViewModel.Symbols?.FirstOrDefault(s =>
            string.Equals(s.Symbol, symbolName, StringComparison.OrdinalIgnoreCase));

        if (symbol == null)
            return;

        OpenForSymbol(symbol);
    }

    /// <summary>
    /// 从应用程序获取 SymbolsViewModel 实例
    /// </summary>
    private static SymbolsViewModel GetSymbolsViewModel()
    {
        try
        {
            // Only a classic desktop lifetime is handled. The first MainView under the main window
            // must have a MainViewModel as DataContext, otherwise null is returned.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var mainWindow = desktop.MainWindow;
                if (mainWindow != null)
                {
                    var mainView = mainWindow.GetVisualDescendants().OfType<MainView>().FirstOrDefault();
                    if (mainView?.DataContext is MainViewModel viewModel)
                        return viewModel.SymbolsViewModel;
                }
            }
        }
#pragma warning disable CS0168
        catch (Exception ex)
#pragma warning restore CS0168
        {
        }

        return null;
    }
}
