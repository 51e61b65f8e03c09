/*
 * Trains, predicts and manages LightGBM models through a native bridge library called by P/Invoke,
 * keeping each model's text file in its own folder under the registry root and its metadata in the
 * ModelRegistry. Training loads a dataset, flattens its rows into one row-major buffer, pins that
 * buffer together with the labels and group run lengths, and builds a space-separated key=value
 * parameter string. It then calls lgbm_train, which writes model.txt, turns the raw training
 * scores into metrics, and saves a record. Prediction reloads that record, reuses its stored
 * scaling, label encoding and best iteration, calls lgbm_predict, converts the raw scores into
 * probabilities or class indices, and can score them against actuals and write a CSV. Each
 * prediction buffer and error string the bridge hands back goes to lgbm_free, while feature
 * importance, export, import and delete read or copy the model text file without any native call.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using LightGbmMcpServer.Infrastructure.Models;
using LightGbmMcpServer.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// Implements ILightGbmEngine on top of the three native entry points in NativeMethods. Every
/// public operation except training and prediction works on the model file or the registry alone.
/// </summary>
public sealed class NativeLightGbmEngine : ILightGbmEngine
{
    /// <summary>
    /// Holds the stored records; the same instance supplies the root folder that every per-model
    /// directory is built under.
    /// </summary>
    private readonly ModelRegistry _registry;
    private readonly ILogger<NativeLightGbmEngine> _logger;
    /// <summary>
    /// Absolute or relative root copied from the registry; GetModelDirectory checks every model id
    /// against it.
    /// </summary>
    private readonly string _modelRoot;
    /// <summary>
    /// Falls back to a default options object when none is injected, so the later reads of
    /// NumberOfThreads and RandomSeed never meet a null options value.
    /// </summary>
    private readonly LightGbmEngineOptions _options;
    /// <summary>
    /// Resolved once in the constructor and reused for both native configs, for the num_threads
    /// parameter and for the value reported in TrainingResult.
    /// </summary>
    private readonly int _threadCount;

    /// <summary>
    /// The options argument is optional so the engine can be built without configuration; the
    /// thread count is then derived from the processor count.
    /// </summary>
    public NativeLightGbmEngine(
        ModelRegistry registry,
        ILogger<NativeLightGbmEngine> logger,
        IOptions<LightGbmEngineOptions>? options = null)
    {
        // Runs before anything else so that the bridge library is set up before any P/Invoke into
        // lgbm_* happens later on this instance.
        NativeLibraryLoader.EnsureInitialized();
        _registry = registry;
        _logger = logger;
        _options = options?.Value ?? new LightGbmEngineOptions();
        _threadCount = ResolveThreadCount();

        // A stamp of zero is logged as "<unknown>" rather than "0x0"; any other value is shown in
        // hexadecimal.
        var abiStamp = NativeLibraryLoader.BridgeAbiStamp == 0
            ? "<unknown>"
            : $"0x{NativeLibraryLoader.BridgeAbiStamp:X}";

        _logger.LogInformation("LightGBM bridge initialized with ABI {AbiStamp} ({BridgeInfo}).",
            abiStamp, NativeLibraryLoader.BridgeBuildInfo);

        _modelRoot = registry.RootDirectory;
        // Creates the root ahead of time so that training and import only need to add their own
        // subfolder.
        Directory.CreateDirectory(_modelRoot);
    }

    /// <summary>
    /// The cancellation token is honoured before any native work starts and is also passed to the
    /// registry save. The native training call itself cannot be cancelled once it has begun.
    /// </summary>
    public async Task<TrainingResult> TrainAsync(TrainingRequest request, CancellationToken cancellationToken)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var stopwatch = Stopwatch.StartNew();
        var dataset = await DatasetLoader.LoadTrainingDatasetAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // This is the last cancellation point before buffers are pinned and native training
        // starts.
        cancellationToken.ThrowIfCancellationRequested();

        // The bridge expects one contiguous row-major block, so the jagged rows are copied into a
        // single array of rows × columns doubles.
        var featureArray = FlattenFeatures(dataset.Features);
        var labelArray = dataset.Targets;
        // Turns per-row group ids into consecutive run lengths for ranking. The result is null
        // when the dataset has no group assignments, and the native config then receives a null
        // pointer and a length of 0.
        var groupCounts = BuildGroupCounts(dataset.GroupAssignments);

        // Also returns the iteration count and early-stopping setting. These are passed as
        // separate native fields and stored in the model parameters, besides being part of the
        // string.
        var (parametersString, iterations, earlyStoppingRound) = BuildParameterString(request, dataset);

        // Without a name the id is a 32-character hex GUID. With one, a UTC timestamp to the
        // second is appended, for example "sales_20240101120000" when the name is "sales".
        var modelId = string.IsNullOrWhiteSpace(request.ModelName)
            ? Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)
            : $"{request.ModelName}_{DateTime.UtcNow:yyyyMMddHHmmss}";

        // Throws if the id would resolve to the root itself or to a path outside it, so the native
        // library never writes model.txt outside the model root.
        var modelDirectory = GetModelDirectory(modelId);
        Directory.CreateDirectory(modelDirectory);
        var modelPath = Path.Combine(modelDirectory, "model.txt");

        // The scaling and encoding are stored as copies in the model parameters; PredictAsync
        // hands them back to the dataset loader so that prediction rows get the same transforms.
        var featureScalingSnapshot = dataset.FeatureScaling is null ? null : DatasetLoader.CloneFeatureScaling(dataset.FeatureScaling);
        var labelEncodingSnapshot = dataset.LabelEncoding is null ? null : DatasetLoader.CloneLabelEncoding(dataset.LabelEncoding);

        // GCHandle pinning is used instead of a fixed block because this method awaits after the
        // native call, and C# does not allow await inside an unsafe or fixed context. The handles
        // stay pinned until the outer finally frees them.
        var featureHandle = GCHandle.Alloc(featureArray, GCHandleType.Pinned);
        var labelHandle = GCHandle.Alloc(labelArray, GCHandleType.Pinned);
        // When no groups exist the handle stays default and is never freed; the outer finally
        // checks groupCounts before calling Free for the same reason.
        var groupHandle = groupCounts is null ? default : GCHandle.Alloc(groupCounts, GCHandleType.Pinned);

        // Both pointers start at zero so that the outer finally can tell which unmanaged strings
        // were actually allocated if an allocation throws.
        nint parametersPtr = 0;
        nint modelPathPtr = 0;

        try
        {
            // The parameter string and output path cross the boundary as ANSI C strings in
            // unmanaged memory, and the outer finally releases them with FreeHGlobal.
            parametersPtr = Marshal.StringToHGlobalAnsi(parametersString);
            modelPathPtr = Marshal.StringToHGlobalAnsi(modelPath);

            int status;
            NativeMethods.TrainResult trainResult;
            nint errorPtr;

            unsafe
            {
                // RowCount and ColumnCount describe the flattened buffer, with the width taken
                // from the first row. IsRowMajor = 1 matches the layout FlattenFeatures produces,
                // where row r starts at r × columns.
                var trainConfig = new NativeMethods.TrainConfig
                {
                    Features = (double*)featureHandle.AddrOfPinnedObject(),
                    RowCount = dataset.Features.Count,
                    ColumnCount = dataset.Features[0].Length,
                    Labels = (double*)labelHandle.AddrOfPinnedObject(),
                    GroupCounts = groupCounts is null ? null : (int*)groupHandle.AddrOfPinnedObject(),
                    GroupCountLength = groupCounts?.Length ?? 0,
                    NumIterations = iterations,
                    Parameters = parametersPtr,
                    ModelOutputPath = modelPathPtr,
                    NumberOfThreads = _threadCount,
                    IsRowMajor = 1
                };

                // A status of 0 means success; errorPtr may then still hold a bridge-owned string,
                // which ThrowIfNativeFailed frees on both paths.
                status = NativeMethods.Train(ref trainConfig, out trainResult, out errorPtr);
            }

            // This inner try makes sure the native prediction buffer is released even when the
            // status check, metric calculation or registry save throws.
            try
            {
                ThrowIfNativeFailed(status, errorPtr, "LightGBM training failed");

                // Copies the bridge-owned scores into a managed array before anything else uses
                // them, because the native buffer is freed in the finally below.
                var predictions = CopyPredictions(trainResult.Predictions, trainResult.PredictionLength);
                // The raw training scores are evaluated against the dataset's own targets, so
                // these are in-sample metrics. The probability outputs are produced as a side
                // result and are not used further here.
                var metrics = BuildTrainingMetrics(request.TaskType, dataset, predictions, trainResult.NumClasses, out var probabilityOutputs);

                stopwatch.Stop();

                var info = new ModelInfo(
                    modelId,
                    request.TaskType,
                    request.TargetColumn,
                    dataset.FeatureColumns,
                    DateTimeOffset.UtcNow,
                    metrics,
                    dataset.ClassLabels
                );

                // The best iteration falls back to the requested count when the bridge reports
                // none. For example, 100 iterations with early stopping at 37 store 37, and
                // PredictAsync later passes that number to lgbm_predict.
                var parameters = new ModelParameters
                {
                    EngineIdentifier = "NativeLightGbmEngine",
                    NativeModelPath = modelPath,
                    NativeBestIteration = trainResult.BestIteration > 0 ? trainResult.BestIteration : iterations,
                    NativeIterations = iterations,
                    EarlyStoppingRounds = earlyStoppingRound,
                    TrainingParameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["iterations"] = iterations.ToString(CultureInfo.InvariantCulture),
                        ["parameters"] = parametersString
                    },
                    FeatureScaling = featureScalingSnapshot,
                    LabelEncoding = labelEncodingSnapshot,
                    TaskMetadata = LightGbmModelUtilities.BuildTaskMetadata(request, dataset)
                };

                // The record is written only after the model file exists and the metrics are
                // computed, so a failed training run leaves no registry entry. It can still leave
                // an empty or partly written folder.
                await _registry.SaveAsync(new StoredModelRecord(info, parameters), cancellationToken).ConfigureAwait(false);

                var trainingLogEntries = new List<string>
                {
                    $"Training completed in {stopwatch.Elapsed.TotalSeconds:F2}s.",
                    $"Rows: {dataset.Features.Count}, Features: {dataset.Features[0].Length}"
                };

                if (metrics.Count > 0)
                {
                    trainingLogEntries.Add($"Training metrics computed: {string.Join(", ", metrics.Keys)}");
                }

                _logger.LogInformation("[{ModelId}] {TrainingLog}", modelId, string.Join(" ", trainingLogEntries));

                // BestIteration is reported as null rather than 0 when the bridge gives no
                // positive value. Elapsed time is given both as seconds and as an hh:mm:ss.fff
                // string.
                return new TrainingResult(
                    modelId,
                    request.TaskType,
                    metrics,
                    info.CreatedAt,
                    request.TargetColumn,
                    dataset.FeatureColumns,
                    dataset.ClassLabels,
                    stopwatch.Elapsed.TotalSeconds,
                    stopwatch.Elapsed.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture),
                    _threadCount,
                    trainResult.BestIteration > 0 ? trainResult.BestIteration : null
                );
            }
            finally
            {
                // The pointer is checked because the bridge may return no buffer, for example
                // after a failed status; Free is only called on a non-zero address.
                if (trainResult.Predictions != 0)
                {
                    NativeMethods.Free(trainResult.Predictions);
                }
            }
        }
        finally
        {
            // The group handle is freed only when it was allocated, since freeing a default
            // GCHandle throws.
            if (groupCounts is not null)
            {
                groupHandle.Free();
            }

            labelHandle.Free();
            featureHandle.Free();

            if (parametersPtr != 0)
            {
                Marshal.FreeHGlobal(parametersPtr);
            }

            if (modelPathPtr != 0)
            {
                Marshal.FreeHGlobal(modelPathPtr);
            }
        }
    }

    /// <summary>
    /// Loads the stored record and checks that its model file exists. It then loads feature rows,
    /// and actual values when they are present, transformed the same way as in training. After
    /// running native prediction it shapes the output for the task type.
    /// </summary>
    public async Task<PredictionResult> PredictAsync(PredictionRequest request, CancellationToken cancellationToken)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // An unknown id fails here, before any file or dataset is read.
        var registryRecord = await _registry.TryGetAsync(request.ModelId, cancellationToken).ConfigureAwait(false)
                            ?? throw new KeyNotFoundException($"Model '{request.ModelId}' was not found.");

        // The registry entry alone is not enough: the native library reads the model from disk, so
        // a missing or empty path is reported before any data is loaded.
        if (string.IsNullOrWhiteSpace(registryRecord.Parameters.NativeModelPath) || !File.Exists(registryRecord.Parameters.NativeModelPath))
        {
            throw new FileNotFoundException("The stored LightGBM model could not be located.", registryRecord.Parameters.NativeModelPath);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The stored feature column list fixes which columns are read and in what order, so a
        // prediction file may order its columns differently from the training file.
        var (features, actualValues) = await DatasetLoader.LoadPredictionDatasetWithActualsAsync(
            request,
            registryRecord.Info.FeatureColumns,
            registryRecord.Parameters.FeatureScaling,
            registryRecord.Parameters.LabelEncoding,
            cancellationToken).ConfigureAwait(false);

        var flattenedFeatures = FlattenFeatures(features);

        // Allocated outside the try but freed in its finally, so the string is released even when
        // the native call or the result copy throws.
        var modelPathPtr = Marshal.StringToHGlobalAnsi(registryRecord.Parameters.NativeModelPath);

        // Imported models never set NativeBestIteration, so -1 is passed to the bridge for them.
        var numIteration = registryRecord.Parameters.NativeBestIteration ?? -1;

        double[] rawPredictions;
        int numClasses;

        try
        {
            unsafe
            {
                // A fixed block works here because nothing inside it awaits, and it unpins the
                // buffer as soon as the native call returns.
                fixed (double* featurePtr = flattenedFeatures)
                {
                    // ColumnCount comes from the stored feature list rather than from the loaded
                    // rows, so the flattened buffer must hold exactly rows × stored feature count
                    // values.
                    var config = new NativeMethods.PredictConfig
                    {
                        Features = featurePtr,
                        RowCount = features.Length,
                        ColumnCount = registryRecord.Info.FeatureColumns.Count,
                        ModelPath = modelPathPtr,
                        NumberOfThreads = _threadCount,
                        NumIteration = numIteration,
                        IsRowMajor = 1
                    };

                    // The bridge fills result and errorPtr; the finally below releases the
                    // prediction buffer on success and on failure.
                    var status = NativeMethods.Predict(ref config, out var result, out var errorPtr);

                    try
                    {
                        ThrowIfNativeFailed(status, errorPtr, "LightGBM prediction failed");

                        rawPredictions = CopyPredictions(result.Predictions, result.PredictionLength);
                        numClasses = result.NumClasses;
                    }
                    finally
                    {
                        if (result.Predictions != 0)
                        {
                            NativeMethods.Free(result.Predictions);
                        }
                    }
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(modelPathPtr);
        }

        // Raw scores become the values actually returned: sigmoid probabilities for binary, argmax
        // class indices for multiclass, and unchanged values for regression, ranking and time
        // series.
        var (predictions, probabilityOutputs, predictedLabels) = BuildPredictionOutputs(
            registryRecord.Info.TaskType,
            rawPredictions,
            numClasses,
            registryRecord.Info.ClassLabels,
            request.ReturnProbabilities);

        // Both metric sets stay null unless actuals were loaded and their count matches the number
        // of predictions, so a partial or missing actual column only skips evaluation.
        EvaluationMetrics? evaluationMetrics = null;
        CombinedEvaluationMetrics? combinedMetrics = null;

        // If actual values were loaded, compute evaluation metrics
        if (actualValues != null && actualValues.Length > 0 && actualValues.Length == predictions.Count)
        {
            evaluationMetrics = CalculateEvaluationMetrics(
                registryRecord.Info.TaskType,
                predictions,
                actualValues,
                registryRecord.Info.ClassLabels);

            // Compute combined metrics
            combinedMetrics = CalculateCombinedMetrics(
                registryRecord.Info.TaskType,
                predictions,
                actualValues,
                registryRecord.Info.ClassLabels,
                request.ClassificationThreshold);
        }

        // A CSV is written only when an output path is given; the returned OutputFile is null
        // otherwise.
        string? outputFile = null;
        if (!string.IsNullOrWhiteSpace(request.OutputPath))
        {
            outputFile = await WritePredictionOutputAsync(
                request.OutputPath,
                predictions,
                predictedLabels,
                probabilityOutputs,
                actualValues,
                request.IncludeResiduals,
                registryRecord.Info.TaskType,
                registryRecord.Info.ClassLabels,
                cancellationToken).ConfigureAwait(false);
        }

        var summary = LightGbmModelUtilities.BuildPredictionSummary(
            registryRecord.Info,
            predictions.Count,
            registryRecord.Parameters);

        return new PredictionResult(
            predictions,
            summary,
            probabilityOutputs,
            predictedLabels,
            evaluationMetrics,
            combinedMetrics,
            outputFile,
            registryRecord.Info.TaskType.ToString());
    }

    /// <summary>
    /// Returns one entry per stored feature, in ranked order, and optionally writes them as a CSV
    /// with the columns Feature, Gain and Split.
    /// </summary>
    public async Task<FeatureImportanceResult> GetFeatureImportanceAsync(string modelId, string importanceType, string? outputPath, CancellationToken cancellationToken)
    {
        // The native LightGBM bridge exposes only training, prediction and freeing, so the
        // importance values are read from the model text file written during training.
        // That file contains a section headed by a "feature_importances:" line.

        var record = await _registry.TryGetAsync(modelId, cancellationToken).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException($"Model '{modelId}' was not found.");

        if (string.IsNullOrWhiteSpace(record.Parameters.NativeModelPath) || !File.Exists(record.Parameters.NativeModelPath))
        {
            throw new FileNotFoundException("The stored LightGBM model could not be located.", record.Parameters.NativeModelPath);
        }

        var modelContent = await File.ReadAllTextAsync(record.Parameters.NativeModelPath, cancellationToken).ConfigureAwait(false);

        // The requested importance type decides both whether split counts are gathered and how the
        // list is sorted.
        var importance = ParseFeatureImportance(modelContent, record.Info.FeatureColumns, importanceType);

        string? outputFile = null;
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            var directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A value that was not found for a feature becomes an empty cell rather than 0, so "no
            // data" can be told apart from a zero importance.
            var lines = new List<string> { "Feature,Gain,Split" };
            foreach (var (feature, gain, split) in importance)
            {
                lines.Add($"{feature},{gain?.ToString(CultureInfo.InvariantCulture) ?? ""},{split?.ToString(CultureInfo.InvariantCulture) ?? ""}");
            }

            await File.WriteAllLinesAsync(outputPath, lines, cancellationToken).ConfigureAwait(false);
            outputFile = outputPath;
        }

        return new FeatureImportanceResult(importance, outputFile);
    }

    /// <summary>
    /// Parses the feature_importances section from a LightGBM native model text dump.
    /// The section looks like:
    ///
    ///   feature_importances:
    ///   Column_0=122.0
    ///   Column_1=42.0
    ///
    /// Each line is "&lt;name&gt;=&lt;gain&gt;" where name is either "Column_&lt;n&gt;" or the actual
    /// feature name as recorded in the feature_names= line.  The section is terminated by
    /// the start of the next top-level section or an empty line followed by another section.
    /// </summary>
    private static List<FeatureImportance> ParseFeatureImportance(
        string modelContent,
        IReadOnlyList<string> featureNames,
        string importanceType)
    {
        // Both maps are keyed by zero-based feature position; positions at or beyond the stored
        // feature list are collected but dropped when the result is built.
        var gainByIndex = new Dictionary<int, double>();
        var splitByIndex = new Dictionary<int, int>();

        // Splitting on '\n' and trimming each line later also removes the '\r' of Windows line
        // endings. Empty lines are dropped, so they never end the section.
        var lines = modelContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var inSection = false;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();

            // Either spelling of the header switches on collection, and the header line itself
            // holds no value.
            if (line.StartsWith("feature_importances:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("feature importance:", StringComparison.OrdinalIgnoreCase))
            {
                inSection = true;
                continue;
            }

            // End of section: a new top-level key appears
            if (line.StartsWith("feature_names:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("feature names:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("[", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("end of", StringComparison.OrdinalIgnoreCase))
            {
                // Any of these prefixes switches collection off. Lines before the first header and
                // after such a line are ignored until a header appears again.
                inSection = false;
                continue;
            }

            if (!inSection)
            {
                continue;
            }

            // Lines look like "Column_0=122.0" or "Feature3=42.0"
            var eqIdx = line.IndexOf('=');
            if (eqIdx < 0)
            {
                continue;
            }

            // Splits at the first '='. For "Column_3=12.5" the name is "Column_3" and the value
            // text is "12.5".
            var name = line[..eqIdx].Trim();
            var valueStr = line[(eqIdx + 1)..].Trim();

            // Resolve the index: either "Column_N" (standard LightGBM) or a feature name
            int featureIdx = -1;
            if (name.StartsWith("Column_", StringComparison.OrdinalIgnoreCase))
            {
                // The index text starts after the 7 characters of "Column_"; for "Column_12" this
                // yields 12. A non-numeric suffix leaves the index at -1 and the line is skipped.
                if (int.TryParse(name.AsSpan(7), NumberStyles.Integer, CultureInfo.InvariantCulture, out var colIdx))
                {
                    featureIdx = colIdx;
                }
            }
            else
            {
                // Try matching against the provided feature name list
                for (int i = 0; i < featureNames.Count; i++)
                {
                    if (string.Equals(featureNames[i], name, StringComparison.OrdinalIgnoreCase))
                    {
                        featureIdx = i;
                        break;
                    }
                }
            }

            // Lines whose name matches no feature, or whose value is not an invariant-culture
            // number, are skipped instead of failing the whole parse.
            if (featureIdx < 0 || !double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var gainVal))
            {
                continue;
            }

            // A later line for the same feature overwrites an earlier one.
            gainByIndex[featureIdx] = gainVal;
        }

        // Split counts are parsed from tree structures when they are asked for, and as a fall
        // back when the importance section is absent.
        if (gainByIndex.Count == 0 || !importanceType.Equals("gain", StringComparison.OrdinalIgnoreCase))
        {
            // Each "split_feature=" line lists the feature index used by every split node of one
            // tree, so counting tokens across all trees gives the number of splits per feature.
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.StartsWith("split_feature=", StringComparison.OrdinalIgnoreCase))
                {
                    // "split_feature=0 2 1 ..." — one line per tree
                    var tokens = line[14..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The 14 characters of "split_feature=" are cut off first. For
                    // "split_feature=0 2 0" feature 0 gets 2 splits and feature 2 gets 1.
                    foreach (var token in tokens)
                    {
                        if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
                        {
                            splitByIndex.TryGetValue(idx, out var cnt);
                            splitByIndex[idx] = cnt + 1;
                        }
                    }
                }
            }
        }

        // Built in stored feature order. Features with no entry in a map get null for that measure
        // instead of 0.
        var results = new List<FeatureImportance>();
        for (int i = 0; i < featureNames.Count; i++)
        {
            double? gain = gainByIndex.TryGetValue(i, out var g) ? g : null;
            int? split = splitByIndex.TryGetValue(i, out var s) ? s : null;
            results.Add(new FeatureImportance(featureNames[i], gain, split));
        }

        // Sort by the requested importance type
        if (importanceType.Equals("split", StringComparison.OrdinalIgnoreCase))
        {
            // Sorting by split count treats null as 0. OrderByDescending is stable, so ties keep
            // stored feature order.
            results = results.OrderByDescending(x => x.Split ?? 0).ToList();
        }
        else
        {
            // Any type other than "split" sorts by gain, falling back to split count and then to
            // 0. When gains were found and the type is "gain", split counts were never gathered
            // and stay null.
            results = results.OrderByDescending(x => x.Gain ?? x.Split ?? 0).ToList();
        }

        return results;
    }

    /// <summary>
    /// Computes task-appropriate evaluation metrics from predictions and actual values.
    /// </summary>
    private static EvaluationMetrics? CalculateEvaluationMetrics(
        LightGbmTaskType taskType,
        IReadOnlyList<double> predictions,
        double[] actualValues,
        IReadOnlyList<string>? classLabels)
    {
        // Returns null instead of throwing on a length mismatch, so a caller gets no metrics
        // rather than an error.
        if (predictions.Count != actualValues.Length)
        {
            return null;
        }

        // Regression, ranking and time series share the regression metrics, with MAPE added. Any
        // other task type yields null.
        switch (taskType)
        {
            case LightGbmTaskType.Regression:
            case LightGbmTaskType.Ranking:
            case LightGbmTaskType.TimeSeries:
                {
                    var metrics = LightGbmMetrics.ComputeRegression(actualValues, predictions.ToArray());
                    var mape = LightGbmMetrics.ComputeMape(actualValues, predictions.ToArray());
                    
                    return new EvaluationMetrics(
                        metrics["rmse"],
                        metrics["mae"],
                        metrics["r2"],
                        mape);
                }

            case LightGbmTaskType.BinaryClassification:
                {
                    var result = LightGbmMetrics.ComputeBinaryClassificationMetrics(
                        actualValues,
                        predictions,
                        threshold: 0.5);

                    return new EvaluationMetrics(
                        Rmse: 0,
                        Mae: 0,
                        R2: result.Accuracy,
                        Mape: null);
                }

            case LightGbmTaskType.MultiClassClassification:
                {
                    // For multi-class, we measure accuracy
                    var correctPredictions = 0;
                    // Predictions for multiclass are argmax class indices, so the actual values
                    // must be class indices as well. A prediction of 2 matches an actual of 2.0
                    // because the difference is below 0.001.
                    for (int i = 0; i < predictions.Count; i++)
                    {
                        // Actual value is the class index, predicted is also class index
                        if (Math.Abs(predictions[i] - actualValues[i]) < 0.001)
                        {
                            correctPredictions++;
                        }
                    }
                    var accuracy = (double)correctPredictions / predictions.Count;
                    
                    return new EvaluationMetrics(
                        Rmse: 0,
                        Mae: 0,
                        R2: accuracy,
                        Mape: null);
                }

            default:
                return null;
        }
    }

    /// <summary>
    /// Computes comprehensive evaluation metrics for combined regression and classification tasks.
    /// </summary>
    private static CombinedEvaluationMetrics? CalculateCombinedMetrics(
        LightGbmTaskType taskType,
        IReadOnlyList<double> predictions,
        double[] actualValues,
        IReadOnlyList<string>? classLabels,
        double classificationThreshold = 0.5)
    {
        // An empty set also returns null here, which keeps the accuracy division in the multiclass
        // branch from dividing by zero.
        if (predictions.Count != actualValues.Length || predictions.Count == 0)
        {
            return null;
        }

        switch (taskType)
        {
            case LightGbmTaskType.Regression:
            case LightGbmTaskType.Ranking:
            case LightGbmTaskType.TimeSeries:
                {
                    var metrics = LightGbmMetrics.ComputeRegression(actualValues, predictions.ToArray());
                    var mape = LightGbmMetrics.ComputeMape(actualValues, predictions.ToArray());

                    var regressionMetrics = new EvaluationMetrics(
                        Rmse: metrics["rmse"],
                        Mae: metrics["mae"],
                        R2: metrics["r2"],
                        Mape: mape);

                    return new CombinedEvaluationMetrics(regressionMetrics, null, taskType.ToString());
                }

            // Unlike CalculateEvaluationMetrics, this path uses the caller's classification
            // threshold, which controls the confusion counts and the threshold-dependent scores.
            case LightGbmTaskType.BinaryClassification:
                {
                    var result = LightGbmMetrics.ComputeBinaryClassificationMetrics(
                        actualValues,
                        predictions,
                        classificationThreshold);

                    // Copies each field of the binary result into the response record one to one,
                    // including the four confusion-matrix counts.
                    var classificationMetrics = new ClassificationEvaluationMetrics(
                        AucRoc: result.AucRoc,
                        AucPr: result.AucPr,
                        Accuracy: result.Accuracy,
                        Precision: result.Precision,
                        Recall: result.Recall,
                        F1Score: result.F1Score,
                        LogLoss: result.LogLoss,
                        OptimalThreshold: result.OptimalThreshold,
                        TruePositives: result.TruePositives,
                        FalsePositives: result.FalsePositives,
                        TrueNegatives: result.TrueNegatives,
                        FalseNegatives: result.FalseNegatives);

                    return new CombinedEvaluationMetrics(null, classificationMetrics, taskType.ToString());
                }

            case LightGbmTaskType.MultiClassClassification:
                {
                    // For multi-class, compute basic metrics
                    var correctPredictions = 0;
                    for (int i = 0; i < predictions.Count; i++)
                    {
                        if (Math.Abs(predictions[i] - actualValues[i]) < 0.001)
                        {
                            correctPredictions++;
                        }
                    }
                    var accuracy = (double)correctPredictions / predictions.Count;

                    var multiClassMetrics = new EvaluationMetrics(
                        Rmse: 0,
                        Mae: 0,
                        R2: accuracy,
                        Mape: null);

                    return new CombinedEvaluationMetrics(multiClassMetrics, null, taskType.ToString());
                }

            default:
                return null;
        }
    }

    /// <summary>
    /// Writes one CSV row per prediction with a zero-based RowIndex. The columns depend on the task
    /// type and on whether probabilities, actuals and residuals are present.
    /// </summary>
    private static async Task<string?> WritePredictionOutputAsync(
        string outputPath,
        IReadOnlyList<double> predictions,
        IReadOnlyList<string>? predictedLabels,
        IReadOnlyList<IReadOnlyDictionary<string, double>>? probabilities,
        double[]? actualValues,
        bool includeResiduals,
        LightGbmTaskType taskType,
        IReadOnlyList<string>? classLabels,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(outputPath);
        // Creates a missing parent folder. A bare file name has no directory part and is written
        // to the current directory.
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var lines = new List<string>();
        var isClassification = taskType is LightGbmTaskType.BinaryClassification or LightGbmTaskType.MultiClassClassification;

        var header = new List<string> { "RowIndex" };
        if (isClassification)
        {
            header.Add("PredictedLabel");
            header.Add("PredictedClass");

            // The probability column headers come from the first row's keys, sorted with the
            // default string comparer. Every row sorts its own keys the same way, so the values
            // line up under the headers as long as all rows share the same labels.
            if (probabilities is not null && probabilities.Count > 0)
            {
                var first = probabilities[0];
                var orderedKeys = first.Keys.OrderBy(k => k).ToList();
                foreach (var key in orderedKeys)
                {
                    header.Add($"Prob_{key}");
                }
            }
        }
        else
        {
            header.Add("Prediction");
        }

        // The Actual column, and Residual after it, are added only when actual values were loaded.
        // Residuals are never written for classification.
        if (actualValues is not null && actualValues.Length > 0)
        {
            header.Add("Actual");
            if (includeResiduals && !isClassification)
            {
                header.Add("Residual");
            }
        }

        lines.Add(string.Join(",", header));

        // PredictedClass holds the numeric prediction, which is the positive-class probability for
        // binary models and the class index for multiclass models.
        for (var i = 0; i < predictions.Count; i++)
        {
            var row = new List<string> { i.ToString(CultureInfo.InvariantCulture) };

            if (isClassification)
            {
                row.Add(predictedLabels?[i] ?? "");
                row.Add(predictions[i].ToString(CultureInfo.InvariantCulture));

                // Probability cells are added only for rows that have a probability entry, so a
                // shorter probability list simply leaves later rows without those cells.
                if (probabilities is not null && probabilities.Count > 0 && i < probabilities.Count)
                {
                    var orderedKeys = probabilities[i].Keys.OrderBy(k => k).ToList();
                    foreach (var key in orderedKeys)
                    {
                        row.Add(probabilities[i][key].ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            else
            {
                row.Add(predictions[i].ToString(CultureInfo.InvariantCulture));
            }

            if (actualValues is not null && actualValues.Length > 0 && i < actualValues.Length)
            {
                row.Add(actualValues[i].ToString(CultureInfo.InvariantCulture));
                if (includeResiduals && !isClassification)
                {
                    // Residual is actual minus prediction; an actual of 10 and a prediction of 8
                    // give 2.
                    var residual = actualValues[i] - predictions[i];
                    row.Add(residual.ToString(CultureInfo.InvariantCulture));
                }
            }

            lines.Add(string.Join(",", row));
        }

        // Overwrites any existing file at the path, and returns that same path so the caller can
        // report where the output went.
        await File.WriteAllLinesAsync(outputPath, lines, cancellationToken).ConfigureAwait(false);
        return outputPath;
    }

    /// <summary>
    /// Returns the stored info directly and throws KeyNotFoundException for an unknown id.
    /// </summary>
    public async Task<ModelInfo> GetModelInfoAsync(string modelId, CancellationToken cancellationToken)
    {
        var record = await _registry.TryGetAsync(modelId, cancellationToken).ConfigureAwait(false)
                     ?? throw new KeyNotFoundException($"Model '{modelId}' was not found.");

        return record.Info;
    }

    /// <summary>
    /// Removes the model file, then its folder if nothing else is left in it, and finally the
    /// registry entry.
    /// </summary>
    public async Task DeleteModelAsync(string modelId, CancellationToken cancellationToken)
    {
        var record = await _registry.TryGetAsync(modelId, cancellationToken).ConfigureAwait(false);
        var modelPath = record?.Parameters.NativeModelPath;

        // A missing record or path skips file cleanup but still reaches the registry delete below.
        if (modelPath is not null)
        {
            try
            {
                if (File.Exists(modelPath))
                {
                    File.Delete(modelPath);
                }

                var modelDirectory = Path.GetDirectoryName(modelPath);
                if (!string.IsNullOrWhiteSpace(modelDirectory) && Directory.Exists(modelDirectory))
                {
                    // The folder is removed only when empty, so anything else placed beside
                    // model.txt keeps the folder in place.
                    if (!Directory.EnumerateFileSystemEntries(modelDirectory).Any())
                    {
                        Directory.Delete(modelDirectory);
                    }
                }
            }
            catch (Exception ex)
            {
                // Cleanup failures are logged rather than rethrown, so the registry entry is still
                // deleted even if the file is locked.
                _logger.LogWarning(ex, "Failed to clean up native LightGBM assets for model {ModelId}.", modelId);
            }
        }

        await _registry.DeleteAsync(modelId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes straight through to the registry without any file checks.
    /// </summary>
    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken)
    {
        return _registry.ListModelsAsync(cancellationToken);
    }

    /// <summary>
    /// Joins the id under the root and rejects results that are not a real subfolder of it. For
    /// example, "../x" gives the relative path "../x", and "" or "." gives ".", and both throw
    /// ArgumentException.
    /// </summary>
    private string GetModelDirectory(string modelId)
    {
        var modelDirectory = Path.Combine(_modelRoot, modelId);
        // Both sides are made absolute first so the relative path is computed from normalised
        // paths, including any ".." segments inside the id.
        var root = Path.GetFullPath(_modelRoot);
        var relative = Path.GetRelativePath(root, Path.GetFullPath(modelDirectory));

        // The checks cover both separator characters, so "..\x" is rejected on systems where the
        // two differ. A rooted relative path means the target is on another volume.
        if (relative == "." ||
            relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
        {
            throw new ArgumentException($"Model name '{modelId}' does not resolve to a folder inside the model directory.", nameof(modelId));
        }

        return modelDirectory;
    }

    /// <summary>
    /// A configured positive value wins. Otherwise one core is left free, with a minimum of 1: 8
    /// processors give 7 and 1 processor gives 1.
    /// </summary>
    private int ResolveThreadCount()
    {
        if (_options.NumberOfThreads is > 0)
        {
            return _options.NumberOfThreads.Value;
        }

        return Math.Max(1, Environment.ProcessorCount - 1);
    }

    /// <summary>
    /// Row r lands at offset r × columns. Two rows of three values give six doubles, with the
    /// second row starting at index 3.
    /// </summary>
    private static double[] FlattenFeatures(IReadOnlyList<double[]> rows)
    {
        if (rows.Count == 0)
        {
            return Array.Empty<double>();
        }

        // The width is taken from the first row, and each row contributes exactly that many values
        // to the buffer.
        var columns = rows[0].Length;
        var flattened = new double[rows.Count * columns];
        var offset = 0;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            Array.Copy(rows[rowIndex], 0, flattened, offset, columns);
            offset += columns;
        }

        return flattened;
    }

    /// <summary>
    /// Turns group ids into run lengths of equal consecutive ids: [5,5,7,7,7,5] becomes [2,3,1].
    /// The lengths add up to the row count, and ids that come back later start a new run.
    /// </summary>
    private static int[]? BuildGroupCounts(IReadOnlyList<int>? assignments)
    {
        if (assignments is null || assignments.Count == 0)
        {
            return null;
        }

        var counts = new List<int>();
        var current = assignments[0];
        var size = 1;

        for (var i = 1; i < assignments.Count; i++)
        {
            if (assignments[i] == current)
            {
                size++;
                continue;
            }

            counts.Add(size);
            current = assignments[i];
            size = 1;
        }

        // Closes the final run, which the loop never adds because no change of id follows it.
        counts.Add(size);
        return counts.ToArray();
    }

    /// <summary>
    /// Builds the parameter map from fixed defaults, then the request's own values, then task-based
    /// fills for anything still missing. It also returns the iteration count and early-stopping
    /// rounds read from that map.
    /// </summary>
    private (string Parameters, int Iterations, int? EarlyStoppingRound) BuildParameterString(TrainingRequest request, LoadedDataset dataset)
    {
        // Keys compare case-insensitively, so "Objective" in a request replaces the default rather
        // than creating a second entry.
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["feature_pre_filter"] = "true",
            ["verbosity"] = "-1",
            ["boosting_type"] = "gbdt"
        };

        // Request values override the three defaults and are copied verbatim; only the keys read
        // below are parsed.
        if (request.Parameters is not null)
        {
            foreach (var pair in request.Parameters)
            {
                parameters[pair.Key] = pair.Value;
            }
        }

        // The objective is filled from the task type only when the request gives none; time series
        // and any unknown type train as plain regression.
        if (!parameters.ContainsKey("objective"))
        {
            parameters["objective"] = request.TaskType switch
            {
                LightGbmTaskType.Regression => "regression",
                LightGbmTaskType.TimeSeries => "regression",
                LightGbmTaskType.BinaryClassification => "binary",
                LightGbmTaskType.MultiClassClassification => "multiclass",
                LightGbmTaskType.Ranking => "lambdarank",
                _ => "regression"
            };
        }

        if (!parameters.ContainsKey("metric"))
        {
            parameters["metric"] = request.TaskType switch
            {
                LightGbmTaskType.BinaryClassification => "binary_logloss,auc",
                LightGbmTaskType.MultiClassClassification => "multi_logloss",
                LightGbmTaskType.Ranking => "ndcg",
                _ => "rmse"
            };
        }

        // The class count comes from the dataset's class labels first, then from an explicit
        // num_class value, then from the label encoding size. Whichever is used is written back as
        // num_class, replacing any value the request gave.
        if (request.TaskType == LightGbmTaskType.MultiClassClassification)
        {
            var classCount = 0;
            if (dataset.ClassLabels is { Count: > 0 })
            {
                classCount = dataset.ClassLabels.Count;
            }
            else if (parameters.TryGetValue("num_class", out var classValue) && int.TryParse(classValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var explicitClasses))
            {
                classCount = explicitClasses;
            }
            else if (dataset.LabelEncoding is { Count: > 0 })
            {
                classCount = dataset.LabelEncoding.Count;
            }

            // A count of 0 means none of the three sources supplied one; 0 and 1 both stop
            // training before any native call.
            if (classCount <= 1)
            {
                throw new InvalidOperationException("Multi-class classification requires at least two distinct labels.");
            }

            parameters["num_class"] = classCount.ToString(CultureInfo.InvariantCulture);
        }

        // Defaults to 100 when num_iterations is missing or not an integer; the count goes to the
        // native config separately from the string.
        var iterations = 100;

        if (parameters.TryGetValue("num_iterations", out var numIterationsString) && int.TryParse(numIterationsString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numIterationsValue))
        {
            iterations = numIterationsValue;
        }

        // The singular key is preferred; the plural key is read only when the singular one is
        // missing or not an integer.
        int? earlyStopping = null;
        if (parameters.TryGetValue("early_stopping_round", out var earlyStoppingString) && int.TryParse(earlyStoppingString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var earlyStoppingValue))
        {
            earlyStopping = earlyStoppingValue;
        }
        else if (parameters.TryGetValue("early_stopping_rounds", out var earlyStoppingRoundsString) && int.TryParse(earlyStoppingRoundsString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var earlyStoppingRoundsValue))
        {
            earlyStopping = earlyStoppingRoundsValue;
        }

        // A configured seed is added only when the request did not set its own.
        if (_options.RandomSeed is { } seed && !parameters.ContainsKey("seed"))
        {
            parameters["seed"] = seed.ToString(CultureInfo.InvariantCulture);
        }

        if (_threadCount > 0)
        {
            // Replaces num_threads when it is missing, not an integer or not positive; a valid
            // positive value from the request is kept.
            if (!parameters.TryGetValue("num_threads", out var threadValueString) || !int.TryParse(threadValueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var threadValue) || threadValue <= 0)
            {
                parameters["num_threads"] = _threadCount.ToString(CultureInfo.InvariantCulture);
            }
        }

        // Handle categorical features: map category labels to feature indices and set categorical_feature parameter
        if (request.CategoricalFeatures is { Count: > 0 } && !parameters.ContainsKey("categorical_feature"))
        {
            var categoricalIndices = new List<int>();
            foreach (var catName in request.CategoricalFeatures)
            {
                // Names are matched case-insensitively against the dataset's feature columns. With
                // columns [age, city, zip] and "City" requested, index 1 is used.
                var idx = dataset.FeatureColumns.ToList().FindIndex(f => string.Equals(f, catName, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    categoricalIndices.Add(idx);
                }
                else
                {
                    _logger.LogWarning("Categorical feature '{CategoricalFeature}' not found in feature columns, skipping.", catName);
                }
            }

            if (categoricalIndices.Count > 0)
            {
                // Indices are joined with commas, for example "categorical_feature=1,2"; an
                // explicit categorical_feature in the request skips this whole mapping.
                parameters["categorical_feature"] = string.Join(",", categoricalIndices);
                _logger.LogInformation(
                    "Categorical features enabled for columns: {CategoricalColumns} (indices: {Indices})",
                    string.Join(", ", categoricalIndices.Select(i => dataset.FeatureColumns[i])),
                    string.Join(", ", categoricalIndices));
            }
        }

        // Produces "key=value" pairs separated by single spaces, for example "objective=binary
        // metric=binary_logloss,auc".
        var serialized = string.Join(" ", parameters.Select(kvp => $"{kvp.Key}={kvp.Value}"));
        return (serialized, iterations, earlyStopping);
    }

    /// <summary>
    /// Scores raw in-sample predictions by task type, and for classification also builds a
    /// label-to-probability map for each row through the out parameter.
    /// </summary>
    private IReadOnlyDictionary<string, double> BuildTrainingMetrics(LightGbmTaskType taskType, LoadedDataset dataset, IReadOnlyList<double> rawPredictions, int numClasses, out IReadOnlyList<IReadOnlyDictionary<string, double>>? probabilityOutputs)
    {
        probabilityOutputs = null;

        switch (taskType)
        {
            case LightGbmTaskType.Regression:
            case LightGbmTaskType.Ranking:
            case LightGbmTaskType.TimeSeries:
            {
                var predictions = rawPredictions.ToArray();
                var metrics = new Dictionary<string, double>(LightGbmMetrics.ComputeRegression(dataset.Targets, predictions));

                // MAPE is added only for time-series models that have time values, and Spearman
                // only for ranking models that have groups.
                if (taskType == LightGbmTaskType.TimeSeries && dataset.TimeValues is { Count: > 0 })
                {
                    metrics["mape"] = LightGbmMetrics.ComputeMape(dataset.Targets, predictions);
                }

                if (taskType == LightGbmTaskType.Ranking && dataset.GroupAssignments is { Count: > 0 })
                {
                    metrics["spearman"] = LightGbmMetrics.ComputeSpearman(dataset.Targets, predictions);
                }

                return metrics;
            }

            case LightGbmTaskType.BinaryClassification:
            {
                // Raw binary outputs are turned into probabilities through Sigmoid; a raw score of
                // 0 maps to 0.5.
                var probabilities = rawPredictions.Select(p => LightGbmMetrics.Sigmoid(p)).ToArray();
                probabilityOutputs = probabilities.Select(p => (IReadOnlyDictionary<string, double>)new Dictionary<string, double>
                {
                    // The first class label is treated as negative and the second as positive;
                    // without labels the keys fall back to "Negative" and "Positive".
                    [ResolveNegativeLabel(dataset)] = 1.0 - p,
                    [ResolvePositiveLabel(dataset)] = p
                }).ToArray();

                return LightGbmMetrics.ComputeBinary(dataset.Targets, probabilities);
            }

            case LightGbmTaskType.MultiClassClassification:
            {
                // Multiclass scores come back flattened, so a valid class count from the bridge is
                // needed to split them into rows.
                if (numClasses <= 1)
                {
                    throw new InvalidOperationException("LightGBM reported an invalid class count for multiclass training.");
                }

                // Uses the dataset's row count to slice the flat scores: 4 rows and 3 classes mean
                // 12 values, with row 1 at indices 3 to 5.
                var probabilityMatrix = BuildMulticlassProbabilities(rawPredictions, dataset.Features.Count, numClasses);
                probabilityOutputs = probabilityMatrix.Select(row => BuildProbabilityDictionary(row, dataset.ClassLabels)).ToArray();
                return LightGbmMetrics.ComputeMulticlass(dataset.Targets, probabilityMatrix);
            }

            default:
                throw new NotSupportedException($"Task type '{taskType}' is not supported by the native LightGBM engine.");
        }
    }

    /// <summary>
    /// Shapes raw native scores into the prediction list, optional per-row probability maps and
    /// predicted labels. Regression-style tasks pass values through with neither maps nor labels.
    /// </summary>
    private static (IReadOnlyList<double> Predictions, IReadOnlyList<IReadOnlyDictionary<string, double>>? ProbabilityOutputs, IReadOnlyList<string>? PredictedLabels) BuildPredictionOutputs(
        LightGbmTaskType taskType,
        IReadOnlyList<double> rawPredictions,
        int numClasses,
        IReadOnlyList<string>? classLabels,
        bool includeProbabilities)
    {
        switch (taskType)
        {
            case LightGbmTaskType.Regression:
            case LightGbmTaskType.Ranking:
            case LightGbmTaskType.TimeSeries:
                return (rawPredictions.ToArray(), null, null);

            case LightGbmTaskType.BinaryClassification:
            {
                // Returned predictions for binary models are probabilities, not raw scores, so the
                // metrics and CSV downstream see values between 0 and 1.
                var probabilities = rawPredictions.Select(p => LightGbmMetrics.Sigmoid(p)).ToArray();
                List<IReadOnlyDictionary<string, double>>? probabilityDictionaries = null;

                if (includeProbabilities)
                {
                    // Label lookup mirrors ResolveNegativeLabel and ResolvePositiveLabel, but
                    // reads the stored class labels instead of a dataset.
                    var negativeLabel = classLabels is { Count: > 0 } ? classLabels[0] : "Negative";
                    var positiveLabel = classLabels is { Count: > 1 } ? classLabels[1] : "Positive";

                    probabilityDictionaries = new List<IReadOnlyDictionary<string, double>>(probabilities.Length);

                    foreach (var probability in probabilities)
                    {
                        probabilityDictionaries.Add(new Dictionary<string, double>
                        {
                            [negativeLabel] = 1.0 - probability,
                            [positiveLabel] = probability
                        });
                    }
                }

                var predictedLabels = new List<string>(probabilities.Length);
                var positiveLabelFinal = classLabels is { Count: > 1 } ? classLabels[1] : "Positive";
                var negativeLabelFinal = classLabels is { Count: > 0 } ? classLabels[0] : "Negative";
                foreach (var probability in probabilities)
                {
                    // Labels use a fixed cut-off of 0.5, so a probability of exactly 0.5 counts as
                    // positive. The request's classification threshold only affects the combined
                    // metrics.
                    predictedLabels.Add(probability >= 0.5 ? positiveLabelFinal : negativeLabelFinal);
                }

                return (probabilities, probabilityDictionaries, predictedLabels);
            }

            case LightGbmTaskType.MultiClassClassification:
            {
                if (numClasses <= 1)
                {
                    throw new InvalidOperationException("LightGBM reported an invalid class count for multiclass prediction.");
                }

                // The row count is derived from the flat length: 12 scores with 3 classes give 4
                // rows, and leftover values from uneven division are ignored.
                var matrix = BuildMulticlassProbabilities(rawPredictions, rawPredictions.Count / Math.Max(1, numClasses), numClasses);
                List<IReadOnlyDictionary<string, double>>? probabilityDictionaries = null;

                if (includeProbabilities)
                {
                    probabilityDictionaries = matrix.Select(row => (IReadOnlyDictionary<string, double>)BuildProbabilityDictionary(row, classLabels)).ToList();
                }

                var predictedLabels = new List<string>(matrix.Length);
                var predictionValues = new double[matrix.Length];

                for (var i = 0; i < matrix.Length; i++)
                {
                    var row = matrix[i];
                    var argMax = LightGbmMetrics.ArgMax(row);
                    // The class index is stored as a double so multiclass predictions fit the same
                    // numeric list as other tasks. It becomes a label name only when that index
                    // has a label.
                    predictionValues[i] = argMax;
                    var label = classLabels is { Count: > 0 } && argMax < classLabels.Count
                        ? classLabels[argMax]
                        : argMax.ToString(CultureInfo.InvariantCulture);
                    predictedLabels.Add(label);
                }

                return (predictionValues, probabilityDictionaries, predictedLabels);
            }

            default:
                throw new NotSupportedException($"Task type '{taskType}' is not supported by the native LightGBM engine.");
        }
    }

    /// <summary>
    /// Keys each probability by its class label, or by its index as text when labels are missing or
    /// too few. With labels [a, b] and three probabilities, the keys are a, b and "2".
    /// </summary>
    private static Dictionary<string, double> BuildProbabilityDictionary(double[] probabilities, IReadOnlyList<string>? labels)
    {
        var dictionary = new Dictionary<string, double>(probabilities.Length);

        for (var i = 0; i < probabilities.Length; i++)
        {
            var label = labels is { Count: > 0 } && i < labels.Count
                ? labels[i]
                : i.ToString(CultureInfo.InvariantCulture);
            dictionary[label] = probabilities[i];
        }

        return dictionary;
    }

    /// <summary>
    /// Reads numClasses consecutive scores per row and applies Softmax to them, so each row's
    /// probabilities come from that row's own scores.
    /// </summary>
    private static double[][] BuildMulticlassProbabilities(IReadOnlyList<double> rawPredictions, int rowCount, int numClasses)
    {
        var matrix = new double[rowCount][];

        for (var row = 0; row < rowCount; row++)
        {
            var offset = row * numClasses;
            var logits = new double[numClasses];
            for (var cls = 0; cls < numClasses; cls++)
            {
                logits[cls] = rawPredictions[offset + cls];
            }

            matrix[row] = LightGbmMetrics.Softmax(logits);
        }

        return matrix;
    }

    /// <summary>
    /// The positive label is the second class label, and "Positive" when fewer than two labels
    /// exist.
    /// </summary>
    private static string ResolvePositiveLabel(LoadedDataset dataset)
    {
        return dataset.ClassLabels is { Count: > 1 } ? dataset.ClassLabels[1] : "Positive";
    }

    /// <summary>
    /// The negative label is the first class label, and "Negative" when no labels exist.
    /// </summary>
    private static string ResolveNegativeLabel(LoadedDataset dataset)
    {
        return dataset.ClassLabels is { Count: > 0 } ? dataset.ClassLabels[0] : "Negative";
    }

    /// <summary>
    /// Copies a bridge-owned buffer of doubles into managed memory; the caller still owns the
    /// native pointer and frees it.
    /// </summary>
    private static double[] CopyPredictions(nint pointer, long length)
    {
        // A zero length or null pointer gives an empty array, which lets the caller's finally skip
        // freeing a null buffer.
        if (length == 0 || pointer == 0)
        {
            return Array.Empty<double>();
        }

        // Marshal.Copy takes an int count, so lengths above int.MaxValue are rejected before the
        // copy.
        if (length > int.MaxValue)
        {
            throw new InvalidOperationException("Prediction result exceeds supported length.");
        }

        var predictions = new double[length];
        Marshal.Copy(pointer, predictions, 0, (int)length);
        return predictions;
    }

    /// <summary>
    /// Frees any error string the bridge returned, whether the call succeeded or failed. On failure
    /// it throws InvalidOperationException that combines the caller's message with the native text.
    /// </summary>
    private static void ThrowIfNativeFailed(int status, nint errorPtr, string message)
    {
        if (status == 0)
        {
            if (errorPtr != 0)
            {
                NativeMethods.Free(errorPtr);
            }

            return;
        }

        try
        {
            // The message is read as ANSI text before the finally frees the pointer, so the
            // exception text does not depend on freed memory.
            var errorMessage = errorPtr != 0 ? Marshal.PtrToStringAnsi(errorPtr) : null;
            throw new InvalidOperationException($"{message}: {errorMessage ?? "unknown error"}");
        }
        finally
        {
            if (errorPtr != 0)
            {
                NativeMethods.Free(errorPtr);
            }
        }
    }


    /// <summary>
    /// Copies the stored model file into an output folder under a name prefixed with the model id,
    /// and can add a JSON metadata file next to it.
    /// </summary>
    public async Task<ExportModelResponse> ExportModelAsync(
        string modelId,
        string outputPath,
        bool includeMetadata,
        CancellationToken cancellationToken)
    {
        var record = await _registry.TryGetAsync(modelId, cancellationToken).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException($"Model '{modelId}' was not found.");

        if (string.IsNullOrWhiteSpace(record.Parameters.NativeModelPath) || !File.Exists(record.Parameters.NativeModelPath))
        {
            throw new FileNotFoundException("The stored LightGBM model could not be located.", record.Parameters.NativeModelPath);
        }

        // The output path is treated as a folder, not a file, and is created when missing.
        Directory.CreateDirectory(outputPath);
        
        var exportedModelPath = Path.Combine(outputPath, $"{modelId}_model.txt");
        // Overwrites an earlier export of the same model in that folder.
        File.Copy(record.Parameters.NativeModelPath, exportedModelPath, overwrite: true);

        string? metadataPath = null;
        if (includeMetadata)
        {
            // The metadata includes the serialized training parameter string, so the exported pair
            // records how the model was trained. Imported models carry no such string.
            metadataPath = Path.Combine(outputPath, $"{modelId}_metadata.json");

            var metadata = new ExportedModelMetadata(
                record.Info.ModelId,
                record.Info.TaskType.ToString(),
                record.Info.TargetColumn,
                record.Info.FeatureColumns.ToList(),
                record.Info.CreatedAt,
                record.Info.Metrics,
                record.Info.ClassLabels?.ToList(),
                record.Parameters.TrainingParameters,
                DateTimeOffset.UtcNow);

            // Written with indentation using the serializer's default naming, and overwrites any
            // earlier metadata file.
            var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(metadataPath, json, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("[{ModelId}] Model exported to {ExportPath}.", modelId, exportedModelPath);

        return new ExportModelResponse(
            modelId,
            exportedModelPath,
            metadataPath,
            $"Model exported successfully to {outputPath}");
    }

    /// <summary>
    /// Copies an external model text file into a new model folder and registers it with a task type
    /// and feature names read from the file. Imported models have no metrics, class labels, scaling
    /// or best iteration.
    /// </summary>
    public async Task<ImportModelResponse> ImportModelAsync(
        string modelPath,
        string? name,
        CancellationToken cancellationToken)
    {
        // Fails before any id or folder is created when the source file is missing.
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("Model file not found.", modelPath);
        }

        // Load the model file
        var modelContent = await File.ReadAllTextAsync(modelPath, cancellationToken).ConfigureAwait(false);
        
        // Extract metadata from the model file
        var taskType = DetectTaskTypeFromModel(modelContent);
        
        // Generate new model ID
        var modelId = string.IsNullOrWhiteSpace(name)
            ? Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)
            : $"{name}_{DateTime.UtcNow:yyyyMMddHHmmss}";

        // Save to model root directory
        var modelDirectory = GetModelDirectory(modelId);
        // The model id has already been checked against the root by GetModelDirectory, so the copy
        // stays inside the model store.
        Directory.CreateDirectory(modelDirectory);
        var importedModelPath = Path.Combine(modelDirectory, "model.txt");
        
        // The whole file was already read into memory for parsing; the copy keeps the on-disk file
        // byte for byte.
        File.Copy(modelPath, importedModelPath, overwrite: true);

        // Extract feature names from model
        var featureNames = ExtractFeatureNamesFromModel(modelContent);

        // The target column is the literal "imported" and the metrics are empty, because the file
        // alone carries neither.
        var info = new ModelInfo(
            modelId,
            taskType,
            "imported",
            featureNames,
            DateTimeOffset.UtcNow,
            new Dictionary<string, double>(),
            null);

        // NativeBestIteration is not set, so PredictAsync later passes -1. The source path is kept
        // in the task metadata under "imported_from".
        var parameters = new ModelParameters
        {
            NativeModelPath = importedModelPath,
            EngineIdentifier = "NativeLightGbmEngine",
            TaskMetadata = new Dictionary<string, string>
            {
                ["imported_from"] = modelPath
            }
        };

        await _registry.SaveAsync(new StoredModelRecord(info, parameters), cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("[{ModelId}] Model imported from {ModelPath}.", modelId, modelPath);

        return new ImportModelResponse(
            modelId,
            taskType.ToString(),
            $"Model imported successfully as '{modelId}'");
    }

    /// <summary>
    /// Plain substring checks run in order, binary first. Any objective that none of them matches,
    /// time series included, is treated as regression.
    /// </summary>
    private static LightGbmTaskType DetectTaskTypeFromModel(string modelContent)
    {
        // Check for objective in the model file
        if (modelContent.Contains("objective=binary") || modelContent.Contains("objective=cross_entropy"))
        {
            return LightGbmTaskType.BinaryClassification;
        }
        else if (modelContent.Contains("objective=multiclass") || modelContent.Contains("objective=multiclassova"))
        {
            return LightGbmTaskType.MultiClassClassification;
        }
        else if (modelContent.Contains("objective=lambdarank") || modelContent.Contains("objective=rank_xendcg"))
        {
            return LightGbmTaskType.Ranking;
        }

        return LightGbmTaskType.Regression;
    }

    /// <summary>
    /// Prefers the space-separated feature_names= line. Without it, names are generated from
    /// max_feature_idx, and without either the list is empty.
    /// </summary>
    private static IReadOnlyList<string> ExtractFeatureNamesFromModel(string modelContent)
    {
        var lines = modelContent.Split('\n', StringSplitOptions.None);
        foreach (var line in lines)
        {
            if (line.StartsWith("feature_names=", StringComparison.OrdinalIgnoreCase))
            {
                // Returns the names exactly as the file spells them; later prediction reads
                // columns by these names.
                return line.Substring("feature_names=".Length).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }
        }

        // If no feature_names in file, check for max_feature_idx
        foreach (var line in lines)
        {
            if (line.StartsWith("max_feature_idx=", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(line.Substring("max_feature_idx=".Length).Trim(), out var maxIdx))
                {
                    // The maximum index is inclusive, so max_feature_idx=2 gives feature_0,
                    // feature_1 and feature_2.
                    return Enumerable.Range(0, maxIdx + 1).Select(i => $"feature_{i}").ToArray();
                }
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// P/Invoke declarations for the bridge. Every struct here is passed by reference, so its field
    /// order and field sizes form the binary contract with the native library.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// The name is resolved through the platform's normal library lookup, after the loader in
        /// the constructor has run.
        /// </summary>
        private const string LibraryName = "lightgbm_bridge";

        /// <summary>
        /// Sequential layout keeps the fields in declared order; reordering them or changing a type
        /// would shift every offset the native side reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct TrainConfig
        {
            public unsafe double* Features;
            public long RowCount;
            public long ColumnCount;
            public unsafe double* Labels;
            public unsafe int* GroupCounts;
            public int GroupCountLength;
            public int NumIterations;
            public nint Parameters;
            public nint ModelOutputPath;
            public int NumberOfThreads;
            public int IsRowMajor;
        }

        /// <summary>
        /// The bridge allocates the prediction buffer, and it must go back through Free rather than
        /// a managed release.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct TrainResult
        {
            public nint Predictions;
            public long PredictionLength;
            public int NumClasses;
            public int BestIteration;
        }

        /// <summary>
        /// Same layout rules as TrainConfig but without labels or groups; NumIteration carries the
        /// stored best iteration or -1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PredictConfig
        {
            public unsafe double* Features;
            public long RowCount;
            public long ColumnCount;
            public nint ModelPath;
            public int NumberOfThreads;
            public int NumIteration;
            public int IsRowMajor;
        }

        /// <summary>
        /// Filled by lgbm_predict; PredictionLength counts doubles, and for multiclass that is rows
        /// × NumClasses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PredictResult
        {
            public nint Predictions;
            public long PredictionLength;
            public int NumClasses;
        }

        /// <summary>
        /// Returns 0 on success; any error text comes back as a bridge-owned string in
        /// errorMessage.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "lgbm_train", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Train(ref TrainConfig config, out TrainResult result, out nint errorMessage);

        [DllImport(LibraryName, EntryPoint = "lgbm_predict", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Predict(ref PredictConfig config, out PredictResult result, out nint errorMessage);

        /// <summary>
        /// Releases memory the bridge allocated, both prediction buffers and error strings.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "lgbm_free", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Free(nint pointer);
    }
}
