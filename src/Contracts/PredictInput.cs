/*
 * Declares the request for scoring a CSV file with a previously trained model, where only ModelId
 * and InputPath are required.
 */
using System.ComponentModel;

namespace LightGbmMcpServer.Contracts;

/// <summary>
/// Defaults read a comma-separated file with a header and return probabilities, with no output file
/// and no metrics. IncludeResiduals depends on TargetColumn, and a residual is actual minus
/// prediction, so an actual of 10 and a prediction of 7.5 give 2.5.
/// </summary>
public sealed record PredictInput(
    [property: Description("Model identifier returned from a training request.")]
    string ModelId,
    
    [property: Description("Absolute path to the dataset to score (CSV).")]
    string InputPath,
    
    [property: Description("Delimiter used in the dataset. Defaults to comma.")]
    char Delimiter = ',',
    
    [property: Description("Include per-class probabilities when supported.")]
    bool ReturnProbabilities = true,
    
    [property: Description("Set to false when the dataset does not contain a header row.")]
    bool HasHeader = true,
    
    [property: Description("Optional absolute path to save predictions as CSV. Enables downstream integration with other tools.")]
    string? OutputPath = null,
    
    [property: Description("Optional column name containing actual values for calculating evaluation metrics. For classification: AUC-ROC, precision, recall, F1. For regression: RMSE, MAE, R², MAPE.")]
    string? TargetColumn = null,
    
    [property: Description("Include residual column (actual - prediction) in output CSV. Requires targetColumn to be set.")]
    bool IncludeResiduals = false,
    
    [property: Description("Classification threshold for binary predictions (default: 0.5). Use optimal_threshold from results for best performance.")]
    double ClassificationThreshold = 0.5);
