namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// Internal representation of a loaded and preprocessed dataset.
/// Features stored as <c>double[][]</c>.
/// </summary>
/// <param name="Features">Feature vectors stored as jagged arrays.</param>
/// <param name="Targets">Target values as doubles (integer for classification, continuous for regression).</param>
/// <param name="FeatureColumns">Column names of features.</param>
/// <param name="LabelEncoding">Maps string class labels to integer indices (classification).</param>
/// <param name="LabelDecoding">Maps integer indices back to string class labels (classification).</param>
/// <param name="FeatureScaling">Optional feature scaling parameters.</param>
/// <param name="GroupAssignments">Optional group/fold assignments for group-k-fold CV.</param>
/// <param name="TimeValues">Optional time column for time-series CV.</param>
/// <param name="ClassLabels">Optional original string class labels in encoding order.</param>
internal sealed record LoadedDataset(
    IReadOnlyList<double[]> Features,
    IReadOnlyList<double> Targets,
    IReadOnlyList<string> FeatureColumns,
    IReadOnlyDictionary<string, double> LabelEncoding,
    IReadOnlyDictionary<double, string> LabelDecoding,
    FeatureScalingParameters? FeatureScaling,
    IReadOnlyList<int>? GroupAssignments,
    IReadOnlyList<double>? TimeValues,
    IReadOnlyList<string>? ClassLabels);

/// <summary>
/// Per-feature training means and standard deviations, reused unchanged at prediction time.
/// </summary>
public sealed record FeatureScalingParameters(double[] Means, double[] StandardDeviations);
