using System;
using Avalonia.Platform;

namespace GARVARIA.UI.Views.ToolWindow
{
    /// <summary>
    /// Provides service resolution for SVG icon loading within the UI layer.
    /// </summary>
    internal class SvgIconServiceProvider : IServiceProvider
    {
        /// <summary>
        /// Resolves a requested service type. Returns <see langword="null"/> since no
        /// additional services are required for SvgSource resolution.
        /// </summary>
        /// <param name="serviceType">The <see cref="Type"/> of service being requested.</param>
        /// <returns>Always <see langword="null"/>; callers treat this as an unhandled service type.</returns>
        public object GetService(Type serviceType) => null;
    }
}
