using System;
using System.Collections.Generic;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// The service provider a code-built template hands to StaticResourceExtension.ProvideValue: its parent stack
/// is the resource holders (a control, a dictionary) the keys are looked up in, as compiled XAML does.
/// </summary>
internal sealed class ResourceScope(params object[] parents) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
{
    public IEnumerable<object> Parents => parents;

    public object? GetService(Type serviceType)
        => serviceType == typeof(IAvaloniaXamlIlParentStackProvider) ? this : null;
}
