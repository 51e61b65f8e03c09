/*
 * Exposes LightGBM training, prediction and model management as three MCP tools, each taking an
 * action string and a JSON parameter string. Each public tool lowercases the action and picks a
 * private handler through a switch. The handler deserializes paramsJson with the shared options
 * into an action-specific input type, checks its required fields, calls the engine and maps the
 * result to a response contract. The training handlers differ only in task type and in which of
 * the group and time columns they forward, and all four share MapTrainResult. Unknown actions and
 * JSON that deserializes to null raise ArgumentException before the engine is called.
 */
using System.ComponentModel;
using System.Text.Json;
using LightGbmMcpServer.Contracts;
using LightGbmMcpServer.Infrastructure;
using LightGbmMcpServer.Infrastructure.Models;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace LightGbmMcpServer.Tools;

/// <summary>
/// Consolidated LightGBM tools - grouped by function with action parameters
/// </summary>
[McpServerToolType]
public sealed class GroupedLightGbmTools
{
    /// <summary>
    /// Engine that does the actual training, scoring and storage; every handler awaits it with
    /// ConfigureAwait(false), so continuations do not return to a captured context.
    /// </summary>
    private readonly ILightGbmEngine _engine;
    private readonly ILogger<GroupedLightGbmTools> _logger;
    /// <summary>
    /// One options instance shared by every Deserialize call in the class. Web defaults map
    /// camelCase keys such as datasetPath and modelId onto the input records' properties, and
    /// case-insensitive matching also accepts DatasetPath or DATASETPATH. Reusing one instance lets
    /// System.Text.Json cache per-type metadata, and it becomes read-only after first use, so it
    /// must not be changed later.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Both dependencies come from the host's dependency injection and are stored without null
    /// checks.
    /// </summary>
    public GroupedLightGbmTools(ILightGbmEngine engine, ILogger<GroupedLightGbmTools> logger)
    {
        _engine = engine;
        _logger = logger;
    }

    /// <summary>
    /// Entry point of the lightgbm_train tool. MCP clients see the Description text, so the action
    /// names and JSON keys listed there must stay in step with the switch below and with the input
    /// types' properties.
    /// </summary>
    [McpServerTool(Name = "lightgbm_train")]
    [Description(
        """
        Train machine learning models using LightGBM gradient boosting.

        ACTIONS:
        - regression: Train a regression model for continuous target prediction
        - classification: Train a binary or multi-class classification model
        - ranking: Train a learning-to-rank model with group identifiers
        - time_series: Train a time series regression model with chronological ordering

        COMMON PARAMETERS (in paramsJson):
        - datasetPath: (required) Absolute path to training CSV
        - targetColumn: (required) Name of the target column
        - featureColumns: (optional) List of feature columns; auto-detected if omitted
        - validationDatasetPath: (optional) Path to validation dataset
        - parameters: (optional) LightGBM parameters like {"num_iterations":"500","learning_rate":"0.05"}
        - categoricalFeatures: (optional) List of categorical column names for native handling without one-hot encoding
        - normalizeFeatures: (optional) Apply z-score normalization (default: false)
        - delimiter: (optional) CSV delimiter (default: ',')
        - hasHeader: (optional) Whether CSV has header row (default: true)

        ACTION-SPECIFIC PARAMETERS:
        - classification: multiClass (bool) - treat as multi-class instead of binary
        - ranking: groupColumn (required) - column identifying query/group membership
        - time_series: timeColumn (required) - column for chronological ordering

        Example: action='regression', paramsJson='{"datasetPath":"C:/data/train.csv","targetColumn":"price"}'
        Example: action='classification', paramsJson='{"datasetPath":"C:/data/train.csv","targetColumn":"label","multiClass":true}'
        Example: action='classification', paramsJson='{"datasetPath":"C:/data/train.csv","targetColumn":"label","categoricalFeatures":["city","product_type"]}'
        Example: action='ranking', paramsJson='{"datasetPath":"C:/data/train.csv","targetColumn":"relevance","groupColumn":"query_id"}'
        Example: action='time_series', paramsJson='{"datasetPath":"C:/data/train.csv","targetColumn":"value","timeColumn":"date"}'
        """)]
    public async Task<TrainResponse> Train(
        [Description("Action: 'regression', 'classification', 'ranking', 'time_series'")] string action,
        [Description("JSON parameters for the training request")] string paramsJson,
        CancellationToken cancellationToken)
    {
        // Invariant lowercasing makes matching independent of culture and case, so "Regression"
        // and "REGRESSION" both select the regression handler; a null action throws here before
        // any dispatch.
        string lowerAction = action.ToLowerInvariant();

        // Each arm awaits its handler, so the switch yields a TrainResponse, and "timeseries" is
        // accepted as an alias for "time_series". The error message quotes the action as the
        // caller sent it, not the lowercased form.
        return lowerAction switch
        {
            "regression" => await TrainRegressionAsync(paramsJson, cancellationToken),
            "classification" => await TrainClassificationAsync(paramsJson, cancellationToken),
            "ranking" => await TrainRankingAsync(paramsJson, cancellationToken),
            "time_series" or "timeseries" => await TrainTimeSeriesAsync(paramsJson, cancellationToken),
            _ => throw new ArgumentException($"Unknown training action: '{action}'. Valid actions: regression, classification, ranking, time_series")
        };
    }

    /// <summary>
    /// Regression handler. Unlike the other three, it forwards whatever group and time columns the
    /// JSON supplies instead of forcing them to null, and it performs no required-field checks of
    /// its own.
    /// </summary>
    private async Task<TrainResponse> TrainRegressionAsync(string paramsJson, CancellationToken cancellationToken)
    {
        // Deserialize returns null only for the JSON literal null, which becomes an
        // ArgumentException. Malformed or empty JSON throws JsonException from the serializer
        // instead, and a null paramsJson throws ArgumentNullException, since this tool has no
        // blank check up front.
        var input = JsonSerializer.Deserialize<TrainRegressionInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for regression training input");

        // Positional arguments fill the first eight request parameters in order, so reordering
        // TrainingRequest's constructor would swap same-typed paths or columns without a compile
        // error; the named arguments after TimeColumn do not depend on order.
        var request = new TrainingRequest(
            input.DatasetPath,
            input.ValidationDatasetPath,
            input.TargetColumn,
            input.FeatureColumns,
            LightGbmTaskType.Regression,
            input.Parameters,
            input.GroupColumn,
            input.TimeColumn,
            CategoricalFeatures: input.CategoricalFeatures,
            NormalizeFeatures: input.NormalizeFeatures,
            Delimiter: input.Delimiter,
            HasHeader: input.HasHeader);

        var result = await _engine.TrainAsync(request, cancellationToken).ConfigureAwait(false);
        // The structured ModelId placeholder makes the id a separate log property rather than
        // plain text.
        _logger.LogInformation("[{ModelId}] Regression model trained via grouped MCP tool.", result.ModelId);

        return MapTrainResult(result);
    }

    private async Task<TrainResponse> TrainClassificationAsync(string paramsJson, CancellationToken cancellationToken)
    {
        var input = JsonSerializer.Deserialize<TrainClassificationInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for classification training input");

        // An omitted multiClass key leaves the bool at false, so classification defaults to
        // binary, and only an explicit true selects multi-class.
        LightGbmTaskType taskType = input.MultiClass
            ? LightGbmTaskType.MultiClassClassification
            : LightGbmTaskType.BinaryClassification;

        // Group and time columns are forced to null here, so any groupColumn or timeColumn in the
        // JSON is ignored for classification.
        var request = new TrainingRequest(
            input.DatasetPath,
            input.ValidationDatasetPath,
            input.TargetColumn,
            input.FeatureColumns,
            taskType,
            input.Parameters,
            GroupColumn: null,
            TimeColumn: null,
            CategoricalFeatures: input.CategoricalFeatures,
            NormalizeFeatures: input.NormalizeFeatures,
            Delimiter: input.Delimiter,
            HasHeader: input.HasHeader);

        var result = await _engine.TrainAsync(request, cancellationToken).ConfigureAwait(false);
        // Unlike the other handlers, this log names the resolved task type, which tells binary
        // runs apart from multi-class ones.
        _logger.LogInformation("[{ModelId}] {TaskType} model trained via grouped MCP tool.", result.ModelId, taskType);

        return MapTrainResult(result);
    }

    private async Task<TrainResponse> TrainRankingAsync(string paramsJson, CancellationToken cancellationToken)
    {
        var input = JsonSerializer.Deserialize<TrainRankingInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for ranking training input");

        // Ranking needs group membership, so a missing, empty or whitespace-only groupColumn fails
        // here before the engine is called; for example, "groupColumn":"  " is rejected.
        if (string.IsNullOrWhiteSpace(input.GroupColumn))
        {
            throw new ArgumentException("Ranking training requires 'groupColumn' parameter identifying query/group membership.");
        }

        // Only the group column is forwarded, and TimeColumn is nulled even if it is present in
        // the JSON.
        var request = new TrainingRequest(
            input.DatasetPath,
            input.ValidationDatasetPath,
            input.TargetColumn,
            input.FeatureColumns,
            LightGbmTaskType.Ranking,
            input.Parameters,
            input.GroupColumn,
            TimeColumn: null,
            CategoricalFeatures: input.CategoricalFeatures,
            NormalizeFeatures: input.NormalizeFeatures,
            Delimiter: input.Delimiter,
            HasHeader: input.HasHeader);

        var result = await _engine.TrainAsync(request, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("[{ModelId}] Ranking model trained via grouped MCP tool.", result.ModelId);

        return MapTrainResult(result);
    }

    private async Task<TrainResponse> TrainTimeSeriesAsync(string paramsJson, CancellationToken cancellationToken)
    {
        var input = JsonSerializer.Deserialize<TrainTimeSeriesInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for time series training input");

        // Same guard for time series: without timeColumn there is no chronological order, so a
        // null, empty or blank value is rejected before any training work.
        if (string.IsNullOrWhiteSpace(input.TimeColumn))
        {
            throw new ArgumentException("Time series training requires 'timeColumn' parameter specifying the column for chronological ordering.");
        }

        // Mirrors the ranking handler: the time column goes through positionally after an explicit
        // null GroupColumn.
        var request = new TrainingRequest(
            input.DatasetPath,
            input.ValidationDatasetPath,
            input.TargetColumn,
            input.FeatureColumns,
            LightGbmTaskType.TimeSeries,
            input.Parameters,
            GroupColumn: null,
            input.TimeColumn,
            CategoricalFeatures: input.CategoricalFeatures,
            NormalizeFeatures: input.NormalizeFeatures,
            Delimiter: input.Delimiter,
            HasHeader: input.HasHeader);

        var result = await _engine.TrainAsync(request, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("[{ModelId}] Time series model trained via grouped MCP tool.", result.ModelId);

        return MapTrainResult(result);
    }

    /// <summary>
    /// The lightgbm_predict tool returns object because its two actions produce different response
    /// types, and the MCP layer serializes whatever runtime type comes back.
    /// </summary>
    [McpServerTool(Name = "lightgbm_predict")]
    [Description(
        """
        Generate predictions and analyze trained LightGBM models.

        ACTIONS:
        - predict: Score new data using a trained model
        - feature_importance: Get feature importance scores from a trained model

        PREDICT PARAMETERS (in paramsJson):
        - modelId: (required) Model identifier from training
        - inputPath: (required) Absolute path to CSV to score
        - delimiter: (optional) CSV delimiter (default: ',')
        - returnProbabilities: (optional) Include per-class probabilities (default: true)
        - hasHeader: (optional) Whether CSV has header (default: true)
        - outputPath: (optional) Path to save predictions as CSV
        - targetColumn: (optional) Column with actual values for evaluation metrics
        - includeResiduals: (optional) Include residuals in output (requires targetColumn)
        - classificationThreshold: (optional) Threshold for binary classification (default: 0.5)

        EVALUATION METRICS (when targetColumn is provided):
        For Regression/TimeSeries/Ranking:
          - rmse: Root Mean Squared Error
          - mae: Mean Absolute Error
          - r2: R-squared (coefficient of determination)
          - mape: Mean Absolute Percentage Error

        For BinaryClassification:
          - auc_roc: Area Under ROC Curve (0.5 = random, 1.0 = perfect)
          - auc_pr: Area Under Precision-Recall Curve (better for imbalanced data)
          - accuracy: Proportion of correct predictions
          - precision: TP / (TP + FP)
          - recall: TP / (TP + FN), also called sensitivity
          - f1_score: Harmonic mean of precision and recall
          - log_loss: Cross-entropy loss
          - optimal_threshold: Threshold that maximizes F1 score
          - confusion_matrix: {true_positives, false_positives, true_negatives, false_negatives}

        FEATURE_IMPORTANCE PARAMETERS (in paramsJson):
        - modelId: (required) Model identifier
        - importanceType: (optional) 'gain', 'split', or 'both' (default: 'gain')
        - outputPath: (optional) Path to save importance as CSV

        Example: action='predict', paramsJson='{"modelId":"abc123","inputPath":"C:/data/test.csv"}'
        Example: action='predict', paramsJson='{"modelId":"abc123","inputPath":"C:/data/test.csv","targetColumn":"Class","outputPath":"C:/output/predictions.csv"}'
        Example: action='feature_importance', paramsJson='{"modelId":"abc123","importanceType":"both"}'
        """)]
    public async Task<object> Predict(
        [Description("Action: 'predict', 'feature_importance'")] string action = "predict",
        [Description("JSON parameters for the request")] string? paramsJson = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike Train, this tool rejects a null, empty or blank paramsJson up front with a clear
        // message, since both of its actions need at least a modelId.
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            throw new ArgumentException("paramsJson is required");
        }

        string lowerAction = action.ToLowerInvariant();

        // Feature importance answers to three spellings: "feature_importance", "featureimportance"
        // and "importance".
        return lowerAction switch
        {
            "predict" => await PredictAsync(paramsJson, cancellationToken),
            "feature_importance" or "featureimportance" or "importance" => await GetFeatureImportanceAsync(paramsJson, cancellationToken),
            _ => throw new ArgumentException($"Unknown predict action: '{action}'. Valid actions: predict, feature_importance")
        };
    }

    /// <summary>
    /// Scores a CSV through the engine and reshapes the engine result into the public
    /// PredictResponse. Predictions, summary, probabilities, labels and the output file are carried
    /// over unchanged, and only the metric objects are rebuilt.
    /// </summary>
    private async Task<PredictResponse> PredictAsync(string paramsJson, CancellationToken cancellationToken)
    {
        var input = JsonSerializer.Deserialize<PredictInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for predict input");

        var request = new PredictionRequest(
            input.ModelId,
            input.InputPath,
            input.Delimiter,
            input.ReturnProbabilities,
            input.HasHeader,
            input.OutputPath,
            input.TargetColumn,
            input.IncludeResiduals,
            input.ClassificationThreshold);

        // All scoring parameters, including the optional threshold and residual flag, are passed
        // to the engine exactly as deserialized, with no defaults applied here.
        var result = await _engine.PredictAsync(request, cancellationToken).ConfigureAwait(false);

        // Map old-style evaluation metrics (for backward compatibility)
        PredictionMetrics? oldMetrics = null;
        // When the engine returns no Metrics, the legacy field in the response stays null.
        if (result.Metrics != null)
        {
            oldMetrics = new PredictionMetrics(
                result.Metrics.Rmse,
                result.Metrics.Mae,
                result.Metrics.R2,
                result.Metrics.Mape);
        }

        RegressionMetrics? regressionMetrics = null;
        ClassificationMetrics? classificationMetrics = null;
        // Either metric set may be present on its own, and each is copied only if set. For
        // example, if only RegressionMetrics is filled, classificationMetrics is passed on as
        // null.
        if (result.CombinedMetrics != null)
        {
            if (result.CombinedMetrics.RegressionMetrics != null)
            {
                var regMetrics = result.CombinedMetrics.RegressionMetrics;
                regressionMetrics = new RegressionMetrics(
                    regMetrics.Rmse,
                    regMetrics.Mae,
                    regMetrics.R2,
                    regMetrics.Mape);
            }
            if (result.CombinedMetrics.ClassificationMetrics != null)
            {
                var clsMetrics = result.CombinedMetrics.ClassificationMetrics;
                // The engine's flat TP/FP/TN/FN counts are regrouped into a nested
                // ConfusionMatrix, so the response shows them as one object.
                classificationMetrics = new ClassificationMetrics(
                    clsMetrics.AucRoc,
                    clsMetrics.AucPr,
                    clsMetrics.Accuracy,
                    clsMetrics.Precision,
                    clsMetrics.Recall,
                    clsMetrics.F1Score,
                    clsMetrics.LogLoss,
                    clsMetrics.OptimalThreshold,
                    new ConfusionMatrix(
                        clsMetrics.TruePositives,
                        clsMetrics.FalsePositives,
                        clsMetrics.TrueNegatives,
                        clsMetrics.FalseNegatives));
            }
        }

        // Arguments follow PredictResponse's constructor order: regression and classification
        // metrics come before the legacy metrics, and the output file comes last.
        return new PredictResponse(
            result.Predictions,
            result.Summary,
            result.Probabilities,
            result.PredictedLabels,
            result.TaskType,
            regressionMetrics,
            classificationMetrics,
            oldMetrics,
            result.OutputFile);
    }

    /// <summary>
    /// Returns importance per feature; an omitted importanceType falls back to "gain" before it
    /// reaches the engine.
    /// </summary>
    private async Task<FeatureImportanceResponse> GetFeatureImportanceAsync(string paramsJson, CancellationToken cancellationToken)
    {
        var input = JsonSerializer.Deserialize<FeatureImportanceInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for feature importance input");

        var result = await _engine.GetFeatureImportanceAsync(
            input.ModelId,
            input.ImportanceType ?? "gain",
            input.OutputPath,
            cancellationToken).ConfigureAwait(false);

        // Each entry keeps both the gain and the split value from the engine's result, whatever
        // type was requested, and ToArray runs the projection once.
        var importance = result.Importance
            .Select(x => new FeatureImportanceEntry(x.Feature, x.Gain, x.Split))
            .ToArray();

        return new FeatureImportanceResponse(importance, result.OutputFile);
    }

    /// <summary>
    /// The lightgbm_models tool; action defaults to "list", the only action that needs no
    /// paramsJson.
    /// </summary>
    [McpServerTool(Name = "lightgbm_models")]
    [Description(
        """
        Manage trained LightGBM models: list, inspect, delete, export, and import.

        ACTIONS:
        - list: List all trained models with key metrics (no params required)
        - get: Get detailed metadata for a specific model (modelId: string)
        - delete: Delete a stored model (modelId: string)
        - export: Export model file to a specified folder (modelId: string, outputPath: string, includeMetadata?: bool)
        - import: Import a model file from disk (modelPath: string, name?: string)

        EXPORT creates a portable model package containing:
        - model.txt: The LightGBM model file
        - metadata.json: Model metadata (when includeMetadata=true)

        IMPORT loads an external LightGBM model.txt file into the registry.

        Example: action='list'
        Example: action='get', paramsJson='{"modelId":"abc123"}'
        Example: action='delete', paramsJson='{"modelId":"abc123"}'
        Example: action='export', paramsJson='{"modelId":"abc123","outputPath":"C:/models/exported","includeMetadata":true}'
        Example: action='import', paramsJson='{"modelPath":"C:/models/exported/model.txt","name":"imported_model"}'
        """)]
    public async Task<object> Models(
        [Description("Action: 'list', 'get', 'delete', 'export', 'import'")] string action = "list",
        [Description("JSON parameters for actions that require them")] string? paramsJson = null,
        CancellationToken cancellationToken = default)
    {
        string lowerAction = action.ToLowerInvariant();

        // The four actions other than list receive the raw, possibly null paramsJson and check it
        // themselves.
        return lowerAction switch
        {
            "list" => await ListModelsAsync(cancellationToken),
            "get" => await GetModelAsync(paramsJson, cancellationToken),
            "delete" => await DeleteModelAsync(paramsJson, cancellationToken),
            "export" => await ExportModelAsync(paramsJson, cancellationToken),
            "import" => await ImportModelAsync(paramsJson, cancellationToken),
            _ => throw new ArgumentException($"Unknown models action: '{action}'. Valid actions: list, get, delete, export, import")
        };
    }

    /// <summary>
    /// Converts each engine model record into a ModelDescriptor, with the task type as its enum
    /// name, such as "Regression"; an empty registry gives an empty array.
    /// </summary>
    private async Task<ModelListResponse> ListModelsAsync(CancellationToken cancellationToken)
    {
        var models = await _engine.ListModelsAsync(cancellationToken).ConfigureAwait(false);
        var descriptors = models.Select(info => new ModelDescriptor(
                info.ModelId,
                info.TaskType.ToString(),
                info.CreatedAt,
                info.Metrics,
                info.TargetColumn,
                info.FeatureColumns,
                info.ClassLabels))
            .ToArray();

        return new ModelListResponse(descriptors);
    }

    private async Task<ModelDescriptor> GetModelAsync(string? paramsJson, CancellationToken cancellationToken)
    {
        // A blank paramsJson is rejected here, because the serializer would otherwise throw a less
        // descriptive error.
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            throw new ArgumentException("paramsJson with modelId is required");
        }

        var input = JsonSerializer.Deserialize<ModelIdInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for get model input");

        // ModelId is forwarded without a blank check, unlike in export and import.
        var info = await _engine.GetModelInfoAsync(input.ModelId, cancellationToken).ConfigureAwait(false);
        // Same descriptor mapping as ListModelsAsync, written inline for a single model.
        return new ModelDescriptor(info.ModelId, info.TaskType.ToString(), info.CreatedAt, info.Metrics, info.TargetColumn, info.FeatureColumns, info.ClassLabels);
    }

    private async Task<DeleteModelResponse> DeleteModelAsync(string? paramsJson, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            throw new ArgumentException("paramsJson with modelId is required");
        }

        var input = JsonSerializer.Deserialize<ModelIdInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for delete model input");

        // The success response is built only after this await completes without throwing, and its
        // message echoes the id the caller sent.
        await _engine.DeleteModelAsync(input.ModelId, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("[{ModelId}] Model deleted via grouped MCP tool.", input.ModelId);

        return new DeleteModelResponse(input.ModelId, $"Model '{input.ModelId}' deleted successfully.");
    }

    private async Task<ExportModelResponse> ExportModelAsync(string? paramsJson, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            throw new ArgumentException("paramsJson with modelId and outputPath is required");
        }

        var input = JsonSerializer.Deserialize<ExportModelInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for export model input");

        // Export needs both an id and a destination, and each is checked separately so the error
        // names the missing field.
        if (string.IsNullOrWhiteSpace(input.ModelId))
        {
            throw new ArgumentException("modelId is required");
        }

        if (string.IsNullOrWhiteSpace(input.OutputPath))
        {
            throw new ArgumentException("outputPath is required");
        }

        // The engine's ExportModelResponse is returned as it is, and the log uses
        // result.ExportedPath from the engine rather than the requested outputPath.
        var result = await _engine.ExportModelAsync(input.ModelId, input.OutputPath, input.IncludeMetadata, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("[{ModelId}] Model exported to {OutputPath}.", input.ModelId, result.ExportedPath);

        return result;
    }

    private async Task<ImportModelResponse> ImportModelAsync(string? paramsJson, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            throw new ArgumentException("paramsJson with modelPath is required");
        }

        var input = JsonSerializer.Deserialize<ImportModelInput>(paramsJson, _jsonOptions)
            ?? throw new ArgumentException("Invalid JSON for import model input");

        // Only modelPath is required; Name is passed through and may be null.
        if (string.IsNullOrWhiteSpace(input.ModelPath))
        {
            throw new ArgumentException("modelPath is required");
        }

        // The new model id comes from the engine's result, since the import request carries none.
        var result = await _engine.ImportModelAsync(input.ModelPath, input.Name, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("[{ModelId}] Model imported from {ModelPath}.", result.ModelId, input.ModelPath);

        return result;
    }

    /// <summary>
    /// Shared by all four training handlers. It turns the task type into its enum name and copies
    /// the remaining fields in constructor order, including timing, thread count and best
    /// iteration.
    /// </summary>
    static TrainResponse MapTrainResult(TrainingResult result) =>
        new(result.ModelId,
            result.TaskType.ToString(),
            result.CreatedAt,
            result.Metrics,
            result.TargetColumn,
            result.FeatureColumns,
            result.ClassLabels,
            result.ElapsedSeconds,
            result.ElapsedFormatted,
            result.ThreadsUsed,
            result.BestIteration);
}
