/*
 * Holds one trained model's id, task, columns, creation time, named metrics and class labels.
 */
namespace LightGbmMcpServer.Infrastructure.Models;

public sealed record ModelInfo(
    string ModelId,
    LightGbmTaskType TaskType,
    string TargetColumn,
    IReadOnlyList<string> FeatureColumns,
    DateTimeOffset CreatedAt,
    IReadOnlyDictionary<string, double> Metrics,
    IReadOnlyList<string> ClassLabels);
