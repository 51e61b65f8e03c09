using System.Reflection;

namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// Provides version information from assembly attributes.
/// </summary>
public static class VersionInfo
{
    private static readonly Lazy<string> _version = new(() =>
    {
        var assembly = typeof(VersionInfo).Assembly;
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        
        if (info is null)
            return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        
        // Drops build metadata after '+': "2.1.0+abc" becomes "2.1.0".
        var plusIndex = info.IndexOf('+');
        return plusIndex > 0 ? info[..plusIndex] : info;
    });

    private static readonly Lazy<string> _product = new(() =>
        typeof(VersionInfo).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product
        ?? "LightGBM MCP Server");

    private static readonly Lazy<string> _company = new(() =>
        typeof(VersionInfo).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company
        ?? "Sample Labs");

    /// <summary>
    /// The fallback year comes from the local clock on first access and then stays cached.
    /// </summary>
    private static readonly Lazy<string> _copyright = new(() =>
        typeof(VersionInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
        ?? $"Copyright © {DateTime.Now.Year}");

    public static string Version => _version.Value;
    public static string Product => _product.Value;
    public static string Company => _company.Value;
    public static string Copyright => _copyright.Value;
    public static string FullVersionString => $"{Product} v{Version}";
}
