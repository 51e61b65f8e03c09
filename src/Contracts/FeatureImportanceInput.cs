using System.ComponentModel;

namespace LightGbmMcpServer.Contracts;

/// <summary>
/// Request model for feature importance queries on a trained model.
/// </summary>
public sealed record FeatureImportanceInput(
    [property: Description("Model identifier returned from a training request.")]
    string ModelId,
    [property: Description("Type of importance: 'gain' (total gain from splits), 'split' (number of times used), or 'both'.")]
    string ImportanceType = "gain",
    [property: Description("Optional absolute path to save feature importance as CSV.")]
    string? OutputPath = null);
