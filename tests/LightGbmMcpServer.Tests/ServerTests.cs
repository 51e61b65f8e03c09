/*
 * Starts the built server as a child process over standard input and output and talks to it
 * through the MCP client, checking the advertised name and version, the three tools, a real
 * training call and how a tool's exception comes back. The model root is passed as an environment
 * variable whose double underscore maps to the ModelRootDirectory option in the LightGbm section.
 */
using System.Text.Json;
using LightGbmMcpServer.Infrastructure;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace LightGbmMcpServer.Tests;

public class ServerTests
{
    [Fact]
    public async Task BuiltServerAnswersOverStdioTrainsAndHandsOnToolErrors()
    {
        using var workspace = new Workspace();
        var dataset = workspace.Regression();
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "LightGbmMcpServer.dll")],
            EnvironmentVariables = new Dictionary<string, string?> { ["LightGbm__ModelRootDirectory"] = workspace.ModelRoot },
        });
        await using var client = await McpClient.CreateAsync(transport);

        Assert.Equal(VersionInfo.Product, client.ServerInfo!.Name);
        Assert.Equal(VersionInfo.Version, client.ServerInfo.Version);
        var tools = await client.ListToolsAsync();
        // Names are sorted before comparing, so the order the server lists them in does not
        // matter.
        Assert.Equal(["lightgbm_models", "lightgbm_predict", "lightgbm_train"], tools.Select(t => t.Name).Order());

        var trained = await client.CallToolAsync("lightgbm_train", new Dictionary<string, object?>
        {
            ["action"] = "regression",
            ["paramsJson"] = Workspace.Json(new { datasetPath = dataset, targetColumn = "y" }),
        });
        Assert.NotEqual(true, trained.IsError);
        using var response = JsonDocument.Parse(((TextContentBlock)trained.Content[0]).Text);
        var modelId = response.RootElement.GetProperty("modelId").GetString()!;
        Assert.True(response.RootElement.GetProperty("metrics").GetProperty("r2").GetDouble() > 0.9);
        // Training over the protocol must leave model.txt in the model's folder under the
        // configured root.
        Assert.True(File.Exists(Path.Combine(workspace.ModelRoot, modelId, "model.txt")));

        var unknown = await client.CallToolAsync("lightgbm_train", new Dictionary<string, object?> { ["action"] = "clustering", ["paramsJson"] = "{}" });
        // The unknown action throws inside the tool; the call filter turns its message into error
        // text instead of failing the request.
        Assert.True(unknown.IsError);
        Assert.Equal("Unknown training action: 'clustering'. Valid actions: regression, classification, ranking, time_series",
            ((TextContentBlock)unknown.Content[0]).Text);
    }
}
