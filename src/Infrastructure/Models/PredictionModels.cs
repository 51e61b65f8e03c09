/*
 * Immutable records that carry prediction output, evaluation metrics and feature importance.
 * PredictionResult can hold a single EvaluationMetrics or a CombinedEvaluationMetrics that pairs
 * regression and classification figures, and it leaves metrics, output file and task type null
 * when they are not given.
 */
namespace LightGbmMcpServer.Infrastructure.Models;

/// <summary>
/// Groups ranking scores, threshold scores and confusion-matrix counts for a two-class classifier.
/// </summary>
public sealed record ClassificationEvaluationMetrics(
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

public sealed record CombinedEvaluationMetrics(
    EvaluationMetrics RegressionMetrics,
    ClassificationEvaluationMetrics ClassificationMetrics,
    string TaskType);

public sealed record PredictionResult(
    IReadOnlyList<double> Predictions,
    string Summary,
    IReadOnlyList<IReadOnlyDictionary<string, double>> Probabilities,
    IReadOnlyList<string> PredictedLabels,
    EvaluationMetrics? Metrics = null,
    CombinedEvaluationMetrics? CombinedMetrics = null,
    string? OutputFile = null,
    string? TaskType = null);

/// <summary>
/// Gain and Split are nullable, so either measure may be absent for a feature.
/// </summary>
public sealed record FeatureImportance(
    string Feature,
    double? Gain,
    int? Split);

public sealed record FeatureImportanceResult(
    IReadOnlyList<FeatureImportance> Importance,
    string? OutputFile = null);
