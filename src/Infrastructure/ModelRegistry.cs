using System.Text.Json;
using LightGbmMcpServer.Infrastructure.Models;
using Microsoft.Extensions.Options;

namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// What the engine keeps beside a model's public details: where its native file is, how it was
/// trained, and the scaling and label map that prediction must reuse.
/// </summary>
public sealed class ModelParameters
{
    public string? EngineIdentifier { get; set; }
    public string? NativeModelPath { get; set; }
    public int? NativeBestIteration { get; set; }
    public int? NativeIterations { get; set; }
    public int? EarlyStoppingRounds { get; set; }
    public IReadOnlyDictionary<string, string>? TrainingParameters { get; set; }
    public FeatureScalingParameters? FeatureScaling { get; set; }
    public IReadOnlyDictionary<string, double>? LabelEncoding { get; set; }
    public IReadOnlyDictionary<string, string>? TaskMetadata { get; set; }
}

public sealed record StoredModelRecord(ModelInfo Info, ModelParameters Parameters);

/// <summary>
/// The stored models, kept in one JSON file under the model root so that a restarted server still
/// knows every model it trained or imported. Each model's own folder holds only its model file.
/// </summary>
public sealed class ModelRegistry
{
    private readonly string _registryPath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ModelRegistry(IOptions<LightGbmEngineOptions>? options = null)
    {
        var configuredRoot = options?.Value.ModelRootDirectory;
        RootDirectory = string.IsNullOrWhiteSpace(configuredRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "LightGbmMcpServer", "native-models")
            : configuredRoot;
        _registryPath = Path.Combine(RootDirectory, "registry.json");
    }

    /// <summary>The model root: the registry file and one folder per model.</summary>
    public string RootDirectory { get; }

    public Task SaveAsync(StoredModelRecord record, CancellationToken cancellationToken) =>
        UpdateAsync(records => records[record.Info.ModelId] = record, cancellationToken);

    /// <summary>Null for an unknown id.</summary>
    public async Task<StoredModelRecord?> TryGetAsync(string modelId, CancellationToken cancellationToken)
    {
        var records = await ReadAsync(cancellationToken).ConfigureAwait(false);
        return records.GetValueOrDefault(modelId);
    }

    /// <summary>Throws KeyNotFoundException for an unknown id.</summary>
    public Task DeleteAsync(string modelId, CancellationToken cancellationToken) =>
        UpdateAsync(records =>
        {
            if (!records.Remove(modelId))
            {
                throw new KeyNotFoundException($"Model '{modelId}' was not found.");
            }
        }, cancellationToken);

    public async Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken)
    {
        var records = await ReadAsync(cancellationToken).ConfigureAwait(false);
        return records.Values.Select(record => record.Info).OrderBy(info => info.CreatedAt).ToArray();
    }

    private async Task UpdateAsync(Action<Dictionary<string, StoredModelRecord>> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadAsync(cancellationToken).ConfigureAwait(false);
            change(records);
            Directory.CreateDirectory(RootDirectory);
            await File.WriteAllTextAsync(_registryPath, JsonSerializer.Serialize(records), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, StoredModelRecord>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_registryPath))
        {
            return new Dictionary<string, StoredModelRecord>();
        }

        var json = await File.ReadAllTextAsync(_registryPath, cancellationToken).ConfigureAwait(false);
        var records = JsonSerializer.Deserialize<Dictionary<string, StoredModelRecord>>(json) ?? new();
        foreach (var record in records.Values)
        {
            // JSON drops the comparer, and the label map must keep ignoring case.
            if (record.Parameters.LabelEncoding is { } labelEncoding)
            {
                record.Parameters.LabelEncoding = DatasetLoader.CloneLabelEncoding(labelEncoding);
            }
        }

        return records;
    }
}
