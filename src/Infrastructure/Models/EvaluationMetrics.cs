namespace LightGbmMcpServer.Infrastructure.Models
{
  /// <summary>
  /// Regression evaluation metrics.
  /// </summary>
  public sealed record EvaluationMetrics(
      double Rmse,
      double Mae,
      double R2,
      double? Mape);
}
