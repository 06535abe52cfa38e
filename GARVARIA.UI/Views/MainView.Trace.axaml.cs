/*
 * Reads the EnableTrace setting and, only when it parses as true, sets up trace output to a log
 * file under the traces folder and logs a startup banner with the assembly's informational
 * version.
 */
using System.IO;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Dock.Model.Avalonia.Controls;
using BriveTra.Utilities.Debug;
using GARVARIA.UI.Views.ToolsMenu;

namespace GARVARIA.UI.Views;

public partial class MainView : UserControl
{
    private void InitTrace()
    {
        var enableTraceConfig = BriveTraDev.GetConfig()["EnableTrace"];
        bool enableTrace = false;
        // A missing or unparsable value leaves tracing off, and the parse ignores letter case, so
        // "TRUE" also enables it.
        if (enableTraceConfig is not null && bool.TryParse(enableTraceConfig, out bool trace))
        {
            enableTrace = trace;
        }
        if (enableTrace)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var versionInfo = typeof(MainView).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
            // Falls back to "unknown" when the assembly has no informational version attribute.
            string version = versionInfo?.InformationalVersion ?? "unknown";
            var traceOutput = Path.Combine(TraceSetup.Traces, "DaltaVex.log");
            TraceSetup.SetupTrace(assembly.GetName().Name!, traceOutput, enableTrace);
            
            TraceLog.Info("DaltaVex", $"======================================");
            TraceLog.Info("DaltaVex", $"Client starting - Version: {version}");            
            TraceLog.Info("DaltaVex", $"======================================");
            TraceLog.Info("DaltaVex", "=== TRACE STARTED ===");                        
        }
    }
}
