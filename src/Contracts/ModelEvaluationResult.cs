/*
 * Defines immutable records that describe the result of evaluating a model: the task type, the
 * target column, the sample count and two nullable metric blocks, one for regression and one for
 * classification. RegressionMetrics holds four error and fit scores, and ConfusionMatrix holds the
 * four outcome counts of a two-class prediction.
 */
using System.ComponentModel;
using LightGbmMcpServer.Infrastructure;

namespace LightGbmMcpServer.Contracts;

/// <summary>
/// The property: target attaches each Description to the generated property rather than to the
/// constructor parameter. The record does not check either metric block against TaskType, so the
/// caller fills the one that fits.
/// </summary>
public sealed record ModelEvaluationResult(
    [property: Description("The task type evaluated.")]
    LightGbmTaskType TaskType,
    
    [property: Description("Name of the target column used for evaluation.")]
    string TargetColumn,
    
    [property: Description("Regression metrics (only present for REGRESSION tasks).")]
    RegressionMetrics? RegressionMetrics,
    
    [property: Description("Classification metrics (only present for BINARY/MULTICLASS tasks).")]
    ClassificationMetrics? ClassificationMetrics,
    
    [property: Description("Number of samples evaluated.")]
    int SampleCount);

/// <summary>
/// Mape is the only nullable value here, so readers must handle its absence.
/// </summary>
public sealed record RegressionMetrics(
    [property: Description("Root Mean Squared Error - measures average prediction error magnitude.")]
    double Rmse,
    
    [property: Description("Mean Absolute Error - average absolute difference between predictions and actuals.")]
    double Mae,
    
    [property: Description("R-squared (coefficient of determination) - proportion of variance explained by the model.")]
    double R2,
    
    [property: Description("Mean Absolute Percentage Error - average percentage error (excludes zero actuals).")]
    double? Mape);

/// <summary>
/// For example, 40, 5, 50 and 5 add up to 100 scored samples.
/// </summary>
public sealed record ConfusionMatrix(
    [property: Description("Number of correctly predicted positive cases.")]
    int TruePositives,
    
    [property: Description("Number of negative cases incorrectly predicted as positive.")]
    int FalsePositives,
    
    [property: Description("Number of correctly predicted negative cases.")]
    int TrueNegatives,
    
    [property: Description("Number of positive cases incorrectly predicted as negative.")]
    int FalseNegatives);
