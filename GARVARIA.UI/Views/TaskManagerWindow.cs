/*
 * Fills the task manager's developer and GPU panels with machine, operating-system,
 * trading-account and graphics-adapter details. Blocking work runs on the thread pool, and every
 * control update is sent back through the Avalonia UI dispatcher. Developer info loads in stages,
 * each with its own error handling, so a failure in one stage leaves the others in place. GPU info
 * is gathered at most once per window, guarded by a flag, and any failure turns every GPU field
 * into "N/A". The two small data classes at the end hold a GPU snapshot and a per-thread CPU-time
 * sample.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

#pragma warning disable CA1416

namespace GARVARIA.UI.Views
{
    public partial class TaskManagerWindow : Window
    {
        /// <summary>
        /// Async void, so callers cannot await it and any exception stays inside it; the outer
        /// catch swallows anything the dispatcher calls throw.
        /// </summary>
        private async void LoadDeveloperInfo()
        {
            try
            {
                // Machine name and OS version are set before the client is touched, so they appear
                // even when no account is logged in.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    DevCurrentDeviceText.Text = Environment.MachineName;
                    DevOsVersionText.Text = $"{GetPlatformName()} {Environment.OSVersion.Version}";
                });

                // Client calls run on a worker thread; each write to a control goes back through
                // Dispatcher.UIThread.
                await Task.Run(async () =>
                {
                    try
                    {
                        var client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
                        // With no client or no authenticated session, all account fields get
                        // placeholders and nothing is queried.
                        if (client == null || !client.IsAuthenticated)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                DevAccountIdText.Text = "Not logged in";
                                DevAccountHolderText.Text = "—";
                                DevServerText.Text = "—";
                                DevLoginTimeText.Text = "—";
                                DevAccountModeText.Text = "—";
                            });
                            return;
                        }

                        // The session is captured once, so the lambdas below and the
                        // current-account comparison all read the same object.
                        var session = client.Session;
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            DevAccountIdText.Text = session.AccountId?.ToString() ?? "—";
                            DevAccountHolderText.Text = session.Holder ?? "—";
                            DevServerText.Text = $"{session.ServerName} ({session.Address})";
                            // 24-hour clock with seconds and a year-month-day date.
                            DevLoginTimeText.Text = session.LoginTime.ToString("yyyy-MM-dd HH:mm:ss");
                        });

                        try
                        {
                            // If this call throws, the account mode text keeps its earlier value,
                            // and loading the account list still goes ahead.
                            var details = await client.Account.GetActiveAccountDetails();
                            if (details != null)
                            {
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    var tradingType = details.TradingType.ToString();
                                    // The capability profile's account type wins if present;
                                    // otherwise the trading type name is used, giving text such as
                                    // "<type> (Demo)".
                                    var typeName = details.CapabilityProfile?.AccountType ?? tradingType;
                                    var modeYou = details.DemoAccount ? "Demo" : "Live";
                                    DevAccountModeText.Text = $"{typeName} ({modeYou})";
                                });
                            }
                        }
                        catch { }

                        try
                        {
                            var accounts = await client.Account.GetAccessibleAccountsAsync();
                            // A null or empty result leaves the grid's current ItemsSource
                            // unchanged.
                            if (accounts != null && accounts.Count > 0)
                            {
                                // The list is built completely on the worker thread and then
                                // handed to the grid in a single assignment on the UI thread.
                                var deviceInfos = new List<AccountDeviceInfo>();
                                foreach (var acc in accounts)
                                {
                                    // Only the account whose Id equals the session's AccountId is
                                    // marked active; every other row shows as available.
                                    var isCurrent = acc.Id == session.AccountId;
                                    deviceInfos.Add(new AccountDeviceInfo
                                    {
                                        AccountId = acc.Id.ToString(),
                                        AccountType = acc.TradingType.ToString(),
                                        Mode = acc.DemoAccount ? "Demo" : "Live",
                                        CreatedDate = acc.CreationDate?.ToString("yyyy-MM-dd") ?? "N/A",
                                        Status = isCurrent ? "✅ Active" : "⬜ Available"
                                    });
                                }
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    DevAccountDeviceGrid.ItemsSource = deviceInfos;
                                });
                            }
                        }
                        catch { }
                    }
                    catch { }
                });
            }
            catch
            {
                // Ignore any errors during developer info loading
            }
        }

        /// <summary>
        /// Set to true before the first await, so calls made while loading is still under way
        /// return at once; it is never reset, so a failed load is not retried.
        /// </summary>
        private bool _gpuInfoLoaded;

        private async void LoadGpuInfo()
        {
            if (_gpuInfoLoaded) return;
            _gpuInfoLoaded = true;

            try
            {
                // GetGpuInfo runs on the thread pool, and the controls are filled only after it
                // returns.
                var gpuInfo = await Task.Run(GetGpuInfo);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    GpuNameText.Text = gpuInfo.Name;
                    GpuVendorText.Text = gpuInfo.Vendor;
                    GpuVramText.Text = gpuInfo.Vram;
                    GpuDriverText.Text = gpuInfo.Driver;
                    GpuApiText.Text = gpuInfo.Api;
                    GpuResolutionText.Text = gpuInfo.Resolution;
                    GpuUsageText.Text = gpuInfo.Utilization;
                    // Both the usage and the utilization fields show the same Utilization string.
                    GpuUtilizationText.Text = gpuInfo.Utilization;
                    GpuMemoryUsedText.Text = gpuInfo.MemoryUsed;
                    GpuTemperatureText.Text = gpuInfo.Temperature;
                });
            }
            catch (Exception)
            {
                // An exception from gathering or from the first dispatch puts "N/A" into all ten
                // GPU fields.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    GpuNameText.Text = "N/A";
                    GpuVendorText.Text = "N/A";
                    GpuVramText.Text = "N/A";
                    GpuDriverText.Text = "N/A";
                    GpuApiText.Text = "N/A";
                    GpuResolutionText.Text = "N/A";
                    GpuUsageText.Text = "N/A";
                    GpuUtilizationText.Text = "N/A";
                    GpuMemoryUsedText.Text = "N/A";
                    GpuTemperatureText.Text = "N/A";
                });
            }
        }
    }

    /// <summary>
    /// Every property defaults to "N/A", so any field the gatherer leaves unset shows that
    /// placeholder.
    /// </summary>
    internal class GpuInfoData
    {
        public string Name { get; set; } = "N/A";
        public string Vendor { get; set; } = "N/A";
        public string Vram { get; set; } = "N/A";
        public string Driver { get; set; } = "N/A";
        public string Api { get; set; } = "N/A";
        public string Resolution { get; set; } = "N/A";
        public string Utilization { get; set; } = "N/A";
        public string MemoryUsed { get; set; } = "N/A";
        public string Temperature { get; set; } = "N/A";
    }

    /// <summary>
    /// Pairs a timestamp with a cumulative processor time as one sample.
    /// </summary>
    internal class ThreadStats
    {
        public DateTime LastUpdate { get; set; }
        public TimeSpan LastTotalProcessorTime { get; set; }
    }
}
