/*
 * Immutable record of an exported model's identity, task, columns, metrics, class labels, training
 * parameters, and creation and export times.
 */
namespace LightGbmMcpServer.Infrastructure;

internal sealed record ExportedModelMetadata(
    string ModelId,
    string TaskType,
    string TargetColumn,
    IReadOnlyList<string> FeatureColumns,
    DateTimeOffset CreatedAt,
    IReadOnlyDictionary<string, double> Metrics,
    IReadOnlyList<string> ClassLabels,
    IReadOnlyDictionary<string, string> TrainingParameters,
    DateTimeOffset ExportedAt);
