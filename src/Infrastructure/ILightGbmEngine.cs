/*
 * Declares the asynchronous contract for training, predicting with, inspecting, listing, deleting,
 * exporting and importing models addressed by string IDs. Every operation accepts a cancellation
 * token.
 */
using LightGbmMcpServer.Infrastructure.Models;
using LightGbmMcpServer.Tools;

namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// LightGBM .NET Engine Interface for MCP Tools
/// </summary>
public interface ILightGbmEngine
{
    Task<TrainingResult> TrainAsync(TrainingRequest request, CancellationToken cancellationToken);
    Task<PredictionResult> PredictAsync(PredictionRequest request, CancellationToken cancellationToken);
    Task<ModelInfo> GetModelInfoAsync(string modelId, CancellationToken cancellationToken);
    Task DeleteModelAsync(string modelId, CancellationToken cancellationToken);
    Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Both the importance kind and the output path are plain strings, so checking their values
    /// falls to the implementation.
    /// </summary>
    Task<FeatureImportanceResult> GetFeatureImportanceAsync(string modelId, string importanceType, string outputPath, CancellationToken cancellationToken);
    Task<ExportModelResponse> ExportModelAsync(string modelId, string outputPath, bool includeMetadata, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the other per-model operations, import is addressed by a file path and a name rather
    /// than an existing model ID.
    /// </summary>
    Task<ImportModelResponse> ImportModelAsync(string modelPath, string name, CancellationToken cancellationToken);
}
