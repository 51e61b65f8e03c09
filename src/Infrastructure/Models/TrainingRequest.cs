/*
 * Immutable record of training inputs: dataset paths, columns, task type and parameters.
 */
namespace LightGbmMcpServer.Infrastructure.Models;

/// <summary>
/// Defaults assume comma-delimited files with a header row, no normalization, and null group, time,
/// categorical and name settings.
/// </summary>
public sealed record TrainingRequest(
    string DatasetPath,
    string? ValidationDatasetPath,
    string TargetColumn,
    IReadOnlyList<string> FeatureColumns,
    LightGbmTaskType TaskType,
    IReadOnlyDictionary<string, string> Parameters,
    string? GroupColumn = null,
    string? TimeColumn = null,
    IReadOnlyList<string>? CategoricalFeatures = null,
    bool NormalizeFeatures = false,
    char Delimiter = ',',
    bool HasHeader = true,
    string? ModelName = null);
