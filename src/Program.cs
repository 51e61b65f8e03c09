using LightGbmMcpServer.Infrastructure;
using LightGbmMcpServer.Licensing;
using LightGbmMcpServer.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;

var builder = Host.CreateApplicationBuilder(args);

// Standard output carries the MCP protocol, so every log line goes to standard error.
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

builder.Services.Configure<LightGbmEngineOptions>(builder.Configuration.GetSection("LightGbm"));
builder.Services.AddSingleton<ModelRegistry>();
builder.Services.AddSingleton<ILightGbmEngine, NativeLightGbmEngine>();

if (OperatingSystem.IsWindows())
{
    builder.Services.AddSingleton<IFingerprintService, WindowsFingerprintService>();
}
else if (OperatingSystem.IsMacOS())
{
    builder.Services.AddSingleton<IFingerprintService, MacFingerprintService>();
}

builder.Services
    .AddMcpServer(options => options.ServerInfo = new Implementation { Name = VersionInfo.Product, Version = VersionInfo.Version })
    .WithStdioServerTransport()
    .WithTools<GroupedLightGbmTools>()
    // The tools throw with messages written for the caller; hand them on instead of the SDK's generic text.
    .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (context, cancellationToken) =>
    {
        try
        {
            return await next(context, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CallToolResult { Content = [new TextContentBlock { Text = ex.Message }], IsError = true };
        }
    }));

await builder.Build().RunAsync();
