namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// Binary classification performance metrics.
/// </summary>
/// <param name="AucRoc">Area Under the ROC Curve.</param>
/// <param name="AucPr">Area Under the Precision-Recall Curve.</param>
/// <param name="Accuracy">Classification accuracy.</param>
/// <param name="Precision">Precision (positive predictive value).</param>
/// <param name="Recall">Recall (sensitivity).</param>
/// <param name="F1Score">F1 score (harmonic mean of precision and recall).</param>
/// <param name="LogLoss">Log loss (cross-entropy).</param>
/// <param name="OptimalThreshold">Optimal classification threshold.</param>
/// <param name="TruePositives">Count of true positives.</param>
/// <param name="FalsePositives">Count of false positives.</param>
/// <param name="TrueNegatives">Count of true negatives.</param>
/// <param name="FalseNegatives">Count of false negatives.</param>
public sealed record BinaryClassificationMetricsResult(
    double AucRoc,
    double AucPr,
    double Accuracy,
    double Precision,
    double Recall,
    double F1Score,
    double LogLoss,
    double OptimalThreshold,
    int TruePositives,
    int FalsePositives,
    int TrueNegatives,
    int FalseNegatives);
