using System.ComponentModel;

namespace LightGbmMcpServer.Contracts;

/// <summary>
/// Inputs required to train a LightGBM ranking model.
/// </summary>
/// <param name="DatasetPath">Absolute path to the dataset.</param>
/// <param name="ValidationDatasetPath">Optional validation dataset path.</param>
/// <param name="TargetColumn">Name of the relevance label column.</param>
/// <param name="GroupColumn">Column identifying group/query membership.</param>
/// <param name="FeatureColumns">Optional list of feature columns; auto-detect when null.</param>
/// <param name="Parameters">Additional LightGBM parameters.</param>
/// <param name="CategoricalFeatures">Optional list of categorical feature column names to use native categorical handling.</param>
/// <param name="NormalizeFeatures">Apply z-score normalization to feature columns before training.</param>
/// <param name="Delimiter">Dataset delimiter (defaults to comma).</param>
/// <param name="HasHeader">Whether the dataset contains headers.</param>
public sealed record TrainRankingInput(
    [property: Description("Absolute path to the training dataset (CSV).")]
    string DatasetPath,
    [property: Description("Optional validation dataset path.")]
    string? ValidationDatasetPath,
    [property: Description("Name of the target column containing the relevance score.")]
    string TargetColumn,
    [property: Description("Column identifying query or group membership. Required for ranking tasks.")]
    string GroupColumn,
    [property: Description("Optional list of feature columns; detected automatically when omitted.")]
    IReadOnlyList<string>? FeatureColumns,
    [property: Description("Additional LightGBM parameters such as num_leaves or learning_rate.")]
    IReadOnlyDictionary<string, string> Parameters,
    [property: Description("Categorical feature columns (by name) for native categorical handling. LightGBM handles these optimally without one-hot encoding.")]
    IReadOnlyList<string>? CategoricalFeatures = null,
    [property: Description("Apply z-score normalization to feature columns before training.")]
    bool NormalizeFeatures = false,
    [property: Description("Delimiter used in the dataset. Defaults to comma.")]
    char Delimiter = ',',
    [property: Description("Set to false when the dataset does not contain a header row.")]
    bool HasHeader = true);
