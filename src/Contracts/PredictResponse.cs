using System.ComponentModel;

namespace LightGbmMcpServer.Contracts;

/// <summary>
/// Raw prediction output. <see cref="Predictions"/> is aligned with the input rows; <see cref="Probabilities"/> and
/// <see cref="PredictedLabels"/> are populated when applicable, while the metric blocks apply to their
/// respective task type.
/// </summary>
public sealed record PredictResponse(
    [property: Description("One prediction per row in the input dataset.")]
    IReadOnlyList<double> Predictions,
    [property: Description("Short textual summary of the scoring job.")]
    string Summary,
    [property: Description("Per-row probability distributions when requested.")]
    IReadOnlyList<IReadOnlyDictionary<string, double>>? Probabilities,
    [property: Description("Predicted labels for each row when applicable.")]
    IReadOnlyList<string>? PredictedLabels,
    [property: Description("Task type detected from the model (Regression, BinaryClassification, etc.).")]
    string? TaskType = null,
    [property: Description("Regression evaluation metrics when targetColumn was provided for regression tasks.")]
    RegressionMetrics? RegressionMetrics = null,
    [property: Description("Classification evaluation metrics when targetColumn was provided for binary classification tasks.")]
    ClassificationMetrics? ClassificationMetrics = null,
    [property: Description("Legacy metrics field for backward compatibility. Use RegressionMetrics or ClassificationMetrics instead.")]
    PredictionMetrics? Metrics = null,
    [property: Description("Path to the output CSV file when outputPath was specified.")]
    string? OutputFile = null);
