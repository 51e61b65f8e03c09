namespace LightGbmMcpServer.Infrastructure.Models
{
  /// <summary>
  /// Prediction request.
  /// </summary>
  public sealed record PredictionRequest(
      string ModelId,
      string InputPath,
      char Delimiter = ',',
      bool ReturnProbabilities = true,
      bool HasHeader = true,
      string? OutputPath = null,
      string? TargetColumn = null,
      bool IncludeResiduals = false,
      double ClassificationThreshold = 0.5);
}
