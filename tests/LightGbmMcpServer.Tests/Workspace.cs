/*
 * Sets up a throwaway test environment. Each instance makes its own temp folder, builds tool sets
 * over a native engine whose models live under that folder, and writes reproducible CSV datasets
 * into it. Static helpers serialize anonymous inputs to JSON and call the grouped tool actions,
 * casting the results. Dispose removes the folder and everything in it.
 */
using System.Globalization;
using System.Text.Json;
using LightGbmMcpServer.Contracts;
using LightGbmMcpServer.Infrastructure;
using LightGbmMcpServer.Tools;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace LightGbmMcpServer.Tests;

/// <summary>
/// A temporary folder with a model root, the tools wired to the real engine as Program wires them,
/// and small generated datasets.
/// </summary>
internal sealed class Workspace : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("lightgbm-tests-").FullName;

    public string ModelRoot => Path.Combine(Root, "models");

    public GroupedLightGbmTools Tools(int? randomSeed = null)
    {
        // A single thread plus an optional seed keep training runs repeatable. Each call builds a
        // fresh registry and engine pointed at the same model folder.
        var options = Options.Create(new LightGbmEngineOptions { ModelRootDirectory = ModelRoot, RandomSeed = randomSeed, NumberOfThreads = 1 });
        var engine = new NativeLightGbmEngine(new ModelRegistry(options), NullLogger<NativeLightGbmEngine>.Instance, options);
        return new GroupedLightGbmTools(engine, NullLogger<GroupedLightGbmTools>.Instance);
    }

    public string Write(string name, IEnumerable<string> lines)
    {
        var path = Path.Combine(Root, name);
        // Overwrites any earlier file with the same name in Root.
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>y = 3a + 2b with a little noise; c is noise alone.</summary>
    public string Regression(string name = "regression.csv", int rows = 200) =>
        Write(name, Rows("a,b,c,y", rows, (r, a, b, c) => Format(a, b, c, 3 * a + 2 * b + 0.05 * r.NextDouble())));

    /// <summary>Text labels: "yes" when x1 + x2 passes 1, "no" otherwise.</summary>
    public string Binary(string name = "binary.csv") =>
        Write(name, Rows("x1,x2,label", 200, (_, a, b, _) => Format(a, b) + (a + b > 1 ? ",yes" : ",no")));

    public static string Json(object value) => JsonSerializer.Serialize(value);

    public static async Task<TrainResponse> Train(GroupedLightGbmTools tools, string action, object input) =>
        await tools.Train(action, Json(input), CancellationToken.None);

    public static async Task<T> Predict<T>(GroupedLightGbmTools tools, string action, object input) =>
        (T)await tools.Predict(action, Json(input), CancellationToken.None);

    public static async Task<T> Models<T>(GroupedLightGbmTools tools, string action, object? input = null) =>
        (T)await tools.Models(action, input is null ? null : Json(input), CancellationToken.None);

    public static IEnumerable<string> Rows(string header, int count, Func<Random, double, double, double, string> row)
    {
        // The fixed seed gives every run identical datasets. The row callback may draw extra noise
        // from the same generator.
        var random = new Random(42);
        yield return header;
        for (var i = 0; i < count; i++)
        {
            yield return row(random, random.NextDouble(), random.NextDouble(), random.NextDouble());
        }
    }

    public static string Format(params double[] values) =>
        string.Join(",", values.Select(v => v.ToString("0.####", CultureInfo.InvariantCulture)));

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
