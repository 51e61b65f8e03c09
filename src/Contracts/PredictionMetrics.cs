using System.ComponentModel;

namespace LightGbmMcpServer.Contracts;

/// <summary>
/// Combined error metric block carried on prediction responses for backward compatibility.
/// </summary>
/// <param name="Rmse">Root Mean Squared Error.</param>
/// <param name="Mae">Mean Absolute Error.</param>
/// <param name="R2">Coefficient of determination.</param>
/// <param name="Mape">Mean absolute percentage error (null when no non-zero actuals exist).</param>
/// <remarks>
/// Prefer the task-specific <see cref="RegressionMetrics"/> or <see cref="ClassificationMetrics"/> on
/// <see cref="PredictResponse"/>; this record is kept for callers that already consume the combined block.
/// </remarks>
public sealed record PredictionMetrics(
    [property: Description("Root Mean Squared Error - measures average prediction error magnitude.")]
    double Rmse,
    [property: Description("Mean Absolute Error - average absolute difference between predictions and actuals.")]
    double Mae,
    [property: Description("R-squared (coefficient of determination) - proportion of variance explained by the model.")]
    double R2,
    [property: Description("Mean Absolute Percentage Error - average percentage error (excludes zero actuals).")]
    double? Mape);
