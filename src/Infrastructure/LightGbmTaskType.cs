namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// LightGBM Task Types
/// </summary>
public enum LightGbmTaskType
{
    /// <summary>
    /// Task kinds the engine can train and predict for.
    /// </summary>
    Regression,
    BinaryClassification,
    MultiClassClassification,
    Ranking,
    TimeSeries
}
