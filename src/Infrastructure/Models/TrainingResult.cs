using System.Collections.Generic;
using LightGbmMcpServer.Infrastructure;

namespace LightGbmMcpServer.Infrastructure.Models
{
  /// <summary>
  /// Training outcome.
  /// </summary>
  public sealed record TrainingResult(
      string ModelId,
      LightGbmTaskType TaskType,
      IReadOnlyDictionary<string, double> Metrics,
      System.DateTimeOffset CreatedAt,
      string TargetColumn,
      System.Collections.Generic.IReadOnlyList<string> FeatureColumns,
      IReadOnlyList<string>? ClassLabels = null,
      double ElapsedSeconds = 0,
      string? ElapsedFormatted = null,
      int ThreadsUsed = 1,
      int? BestIteration = null);
}
