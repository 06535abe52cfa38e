using System.Globalization;
using Avalonia.Controls;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Views;

/// <summary>The task manager: this device and the session's account (with the login's accounts), and the GPU.</summary>
public partial class TaskManagerWindow : Window
{
    /// <summary>The primary screen's size, read on the UI thread for the GPU tab.</summary>
    private string _resolution = "N/A";

    public TaskManagerWindow()
    {
        InitializeComponent();
        DataGridAutoSizeHelper.Apply(DevAccountDeviceGrid);
        Opened += (_, _) =>
        {
            if (Screens.Primary is { } screen) _resolution = $"{screen.Bounds.Width} x {screen.Bounds.Height}";
            LoadGpuInfo();
        };
        LoadDeveloperInfo();
    }

    private static string GetPlatformName()
        => OperatingSystem.IsWindows() ? "Windows"
         : OperatingSystem.IsMacOS() ? "macOS"
         : OperatingSystem.IsLinux() ? "Linux"
         : Environment.OSVersion.Platform.ToString();

    /// <summary>What the machine reports of its graphics adapter (Linux: /sys/class/drm; Windows: the display class key).</summary>
    private GpuInfoData GetGpuInfo()
    {
        var info = new GpuInfoData { Resolution = _resolution };
        if (OperatingSystem.IsLinux()) ReadLinuxGpu(info);
        else if (OperatingSystem.IsWindows()) ReadWindowsGpu(info);
        return info;
    }

    private static void ReadLinuxGpu(GpuInfoData info)
    {
        const string drm = "/sys/class/drm";
        if (!Directory.Exists(drm)) return;
        var device = Directory.GetDirectories(drm, "card*")
            .Where(d => !Path.GetFileName(d).Contains('-'))
            .Select(d => Path.Combine(d, "device"))
            .FirstOrDefault(Directory.Exists);
        if (device == null) return;

        string? Read(string file)
        {
            var path = Path.Combine(device, file);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        var uevent = (Read("uevent") ?? string.Empty).Split('\n')
            .Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        info.Vendor = Read("vendor") switch
        {
            "0x10de" => "NVIDIA",
            "0x1002" => "AMD",
            "0x8086" => "Intel",
            null => "N/A",
            var id => id
        };
        info.Driver = uevent.TryGetValue("DRIVER", out var driver) ? driver : "N/A";
        info.Name = Read("product_name") ?? (uevent.TryGetValue("PCI_ID", out var pciId) ? $"{info.Vendor} {pciId}" : info.Name);
        if (long.TryParse(Read("mem_info_vram_total"), out var vram)) info.Vram = $"{vram / (1024 * 1024)} MB";
        if (long.TryParse(Read("mem_info_vram_used"), out var used)) info.MemoryUsed = $"{used / (1024 * 1024)} MB";
        if (Read("gpu_busy_percent") is { } busy) info.Utilization = $"{busy} %";
        var hwmon = Path.Combine(device, "hwmon");
        var temp = Directory.Exists(hwmon)
            ? Directory.GetDirectories(hwmon).Select(h => Path.Combine(h, "temp1_input")).FirstOrDefault(File.Exists)
            : null;
        if (temp != null && double.TryParse(File.ReadAllText(temp).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var milli))
            info.Temperature = $"{milli / 1000:0} °C";
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ReadWindowsGpu(GpuInfoData info)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000");
        if (key == null) return;
        info.Name = key.GetValue("DriverDesc") as string ?? info.Name;
        info.Vendor = key.GetValue("ProviderName") as string ?? info.Vendor;
        info.Driver = key.GetValue("DriverVersion") as string ?? info.Driver;
        if (key.GetValue("HardwareInformation.qwMemorySize") is long vram) info.Vram = $"{vram / (1024 * 1024)} MB";
    }
}

/// <summary>One row of the task manager's accounts grid: an account of the login and whether it is the active one.</summary>
public sealed class AccountDeviceInfo
{
    public string AccountId { get; set; } = string.Empty;
    public string AccountType { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string CreatedDate { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
