using System.ComponentModel;

namespace LightGbmMcpServer.Contracts;

/// <summary>
/// Classification-specific evaluation metrics.
/// </summary>
/// <param name="AucRoc">Area Under ROC Curve - overall model discrimination ability.</param>
/// <param name="AucPr">Area Under Precision-Recall Curve - better for imbalanced datasets.</param>
/// <param name="Accuracy">Proportion of correct predictions.</param>
/// <param name="Precision">Proportion of positive predictions that are correct.</param>
/// <param name="Recall">Proportion of actual positives correctly predicted.</param>
/// <param name="F1Score">Harmonic mean of precision and recall.</param>
/// <param name="LogLoss">Cross-entropy loss - measures prediction confidence quality.</param>
/// <param name="OptimalThreshold">Threshold that maximizes F1 score.</param>
/// <param name="ConfusionMatrix">Confusion matrix at the default/specified threshold.</param>
public sealed record ClassificationMetrics(
    [property: Description("Area Under ROC Curve - overall model discrimination ability (0.5 = random, 1.0 = perfect).")]
    double AucRoc,
    [property: Description("Area Under Precision-Recall Curve - better for imbalanced datasets.")]
    double AucPr,
    [property: Description("Proportion of correct predictions.")]
    double Accuracy,
    [property: Description("Proportion of positive predictions that are correct (TP / (TP + FP)).")]
    double Precision,
    [property: Description("Proportion of actual positives correctly predicted (TP / (TP + FN)). Also called sensitivity.")]
    double Recall,
    [property: Description("Harmonic mean of precision and recall.")]
    double F1Score,
    [property: Description("Cross-entropy loss - measures prediction confidence quality.")]
    double LogLoss,
    [property: Description("Threshold that maximizes F1 score.")]
    double OptimalThreshold,
    [property: Description("Confusion matrix at the default/specified threshold.")]
    ConfusionMatrix ConfusionMatrix);
