/*
 * Declares the immutable records that carry the inputs for time-series and regression training,
 * and the replies for training, feature importance and model listing. Every positional parameter
 * has a Description attribute with the property: target, so the text is attached to the property
 * the record generates rather than to the constructor parameter. The replies nest: a model list
 * holds descriptors, and an importance reply holds one entry per feature. Records compare by
 * value, but the list and dictionary members compare by reference, so two instances holding equal
 * but separate collections are not equal.
 */
using System.ComponentModel;

namespace LightGbmMcpServer.Contracts;

/// <summary>
/// Unlike the regression input, TimeColumn here is a required non-nullable string. Only the
/// parameters from CategoricalFeatures onward have defaults, so callers may omit them: no
/// categorical columns, no normalization, a comma delimiter and a header row. Because Delimiter is
/// a char, only single-character separators can be expressed.
/// </summary>
public sealed record TrainTimeSeriesInput(
    [property: Description("Absolute path to the training dataset (CSV).")] string DatasetPath,
    [property: Description("Optional validation dataset path.")] string? ValidationDatasetPath,
    [property: Description("Name of the target column to forecast.")] string TargetColumn,
    [property: Description("Column containing chronological ordering. Required for time series tasks.")] string TimeColumn,
    [property: Description("Optional list of feature columns; detected automatically when omitted.")] IReadOnlyList<string>? FeatureColumns,
    [property: Description("Additional LightGBM parameters such as lag settings or learning_rate.")] IReadOnlyDictionary<string, string>? Parameters,
    [property: Description("Categorical feature columns (by name) for native categorical handling. LightGBM handles these optimally without one-hot encoding.")] IReadOnlyList<string>? CategoricalFeatures = null,
    [property: Description("Apply z-score normalization to feature columns before training.")] bool NormalizeFeatures = false,
    [property: Description("Delimiter used in the dataset. Defaults to comma.")] char Delimiter = ',',
    [property: Description("Set to false when the dataset does not contain a header row.")] bool HasHeader = true);

/// <summary>
/// Regression also carries the optional GroupColumn and TimeColumn that the engine records in the
/// model's task metadata.
/// </summary>
public sealed record TrainRegressionInput(
    [property: Description("Absolute path to the training dataset (CSV).")] string DatasetPath,
    [property: Description("Optional validation dataset path.")] string? ValidationDatasetPath,
    [property: Description("Name of the target column to predict.")] string TargetColumn,
    [property: Description("Optional list of feature columns; detected automatically when omitted.")] IReadOnlyList<string>? FeatureColumns,
    [property: Description("Additional LightGBM parameters such as learning_rate or num_leaves.")] IReadOnlyDictionary<string, string>? Parameters,
    [property: Description("Optional column identifying groups of rows.")] string? GroupColumn = null,
    [property: Description("Optional column containing chronological ordering.")] string? TimeColumn = null,
    [property: Description("Categorical feature columns (by name) for native categorical handling. LightGBM handles these optimally without one-hot encoding.")] IReadOnlyList<string>? CategoricalFeatures = null,
    [property: Description("Apply z-score normalization to feature columns before training.")] bool NormalizeFeatures = false,
    [property: Description("Delimiter used in the dataset. Defaults to comma.")] char Delimiter = ',',
    [property: Description("Set to false when the dataset does not contain a header row.")] bool HasHeader = true);

/// <summary>
/// The trailing defaults let a reply be built from the first seven values alone, which gives zero
/// seconds, no formatted duration, one thread and a null BestIteration. ClassLabels is non-nullable
/// here, so a task without classes passes an empty list rather than null.
/// </summary>
public sealed record TrainResponse(
    [property: Description("Identifier that can be used for later predictions.")] string ModelId,
    [property: Description("Type of task the model is designed for.")] string TaskType,
    [property: Description("UTC timestamp when the model was created.")] DateTimeOffset CreatedAt,
    [property: Description("Metrics captured during training.")] IReadOnlyDictionary<string, double> Metrics,
    [property: Description("Target column used during training.")] string TargetColumn,
    [property: Description("Ordered list of feature columns included in the model.")] IReadOnlyList<string> FeatureColumns,
    [property: Description("Ordered class labels when applicable.")] IReadOnlyList<string> ClassLabels,
    [property: Description("Training elapsed time in seconds.")] double ElapsedSeconds = 0,
    [property: Description("Human-readable training duration (e.g., '00:01:23.456').")] string? ElapsedFormatted = null,
    [property: Description("Number of threads used for training.")] int ThreadsUsed = 1,
    [property: Description("Best iteration if early stopping was triggered, null otherwise.")] int? BestIteration = null);

/// <summary>
/// Gain and Split are both nullable, so an entry can carry either measure alone. The type also
/// permits both to be null, which yields a row with only a feature name.
/// </summary>
public sealed record FeatureImportanceEntry(
    [property: Description("Feature column name.")] string Feature,
    [property: Description("Total gain of the splits that use the feature, when known.")] double? Gain,
    [property: Description("Number of splits that use the feature, when known.")] int? Split);

/// <summary>
/// OutputFile defaults to null, so a reply built only from the importance list reports that no file
/// was written.
/// </summary>
public sealed record FeatureImportanceResponse(
    [property: Description("Features ordered by the requested importance type.")] IReadOnlyList<FeatureImportanceEntry> Importance,
    [property: Description("Path to the output CSV file when outputPath was specified.")] string? OutputFile = null);

/// <summary>
/// Carries the same first seven values as TrainResponse, minus the timing and thread fields. Unlike
/// TrainResponse, ClassLabels is nullable here, so readers must handle null as well as an empty
/// list.
/// </summary>
public sealed record ModelDescriptor(
    [property: Description("Identifier that can be used for predictions.")] string ModelId,
    [property: Description("Type of task the model is designed for.")] string TaskType,
    [property: Description("UTC timestamp when the model was created.")] DateTimeOffset CreatedAt,
    [property: Description("Metrics captured during training.")] IReadOnlyDictionary<string, double> Metrics,
    [property: Description("Target column used during training.")] string TargetColumn,
    [property: Description("Ordered list of feature columns included in the model.")] IReadOnlyList<string> FeatureColumns,
    [property: Description("Ordered class labels when applicable.")] IReadOnlyList<string>? ClassLabels);

/// <summary>
/// Wraps the descriptors in a single-member record, so the list sits under a named Models property
/// rather than standing alone.
/// </summary>
public sealed record ModelListResponse(
    [property: Description("Every stored model, oldest first.")] IReadOnlyList<ModelDescriptor> Models);
