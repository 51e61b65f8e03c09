namespace LightGbmMcpServer.Infrastructure.Models
{
  /// <summary>
  /// Training outcome.
  /// </summary>
  public sealed record TrainingResult(
      string ModelId,
      LightGbmTaskType TaskType,
      IReadOnlyDictionary<string, double> Metrics,
      DateTimeOffset CreatedAt,
      string TargetColumn,
      IReadOnlyList<string> FeatureColumns,
      IReadOnlyList<string>? ClassLabels = null,
      double ElapsedSeconds = 0,
      string? ElapsedFormatted = null,
      int ThreadsUsed = 1,
      int? BestIteration = null);
}
