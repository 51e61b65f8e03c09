/*
 * Loads training and prediction data from delimited text or Parquet files into matrices of
 * doubles, choosing the reader by file extension. Parquet cells are first turned into
 * invariant-culture strings, so both formats go through the same number, label, group and time
 * parsing. Training picks the feature columns, encodes class labels in first-seen order, collects
 * optional group ids and time values, and can z-score normalize the features. It returns these in
 * a LoadedDataset. The prediction loaders need the feature names and scaling produced at training,
 * and the label map too when actuals are read, so training has to run first.
 */
using System.Globalization;
using LightGbmMcpServer.Infrastructure.Models;
using Parquet.Schema;
using Parquet.Serialization;

namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// Holds no state of its own. Each call reads its file again, and anything learned at training
/// (feature names, scaling, label map) reaches the prediction loaders only through their
/// parameters.
/// </summary>
internal static class DatasetLoader
{
    /// <summary>
    /// Builds the training set: it checks that the file exists, hands Parquet files to their own
    /// loader, and otherwise reads every line and splits it on request.Delimiter. It then resolves
    /// the target, group, time and feature columns by name and parses each nonblank row. Labels,
    /// group ids and times end up row-aligned with the feature rows.
    /// </summary>
    public static async Task<LoadedDataset> LoadTrainingDatasetAsync(TrainingRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The existence check comes before the format dispatch, so a missing file is reported the
        // same way for text and Parquet.
        if (!File.Exists(request.DatasetPath))
        {
            throw new FileNotFoundException($"Training dataset not found at '{request.DatasetPath}'.", request.DatasetPath);
        }

        // Check if file is Parquet format
        if (IsParquetFile(request.DatasetPath))
        {
            return await LoadTrainingDatasetFromParquetAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // The whole file is held in memory as a list of lines, in file order.
        var allLines = await ReadAllLinesAsync(request.DatasetPath, cancellationToken).ConfigureAwait(false);

        // This only catches a file with no lines at all. A file holding just a header line passes
        // here and fails later with "No usable rows".
        if (allLines.Count == 0)
        {
            throw new InvalidOperationException("The provided dataset is empty.");
        }

        char delimiter = request.Delimiter;
        var lines = allLines.ToArray();

        int offset = 0;
        string[] headers;
        if (request.HasHeader)
        {
            headers = SplitLine(lines[0], delimiter);
            offset = 1;
        }
        else
        {
            // Without a header, the number of generated names comes from the field count of the
            // first line. For example, "5,3,yes" yields column_1, column_2 and column_3, so the
            // target must then be named "column_3".
            headers = GenerateDefaultHeaders(SplitLine(lines[0], delimiter).Length);
        }

        // Matching ignores case, and when two headers differ only by case or repeat, the first one
        // wins. The group and time lookups below work the same way.
        int targetIndex = Array.FindIndex(headers, h => string.Equals(h, request.TargetColumn, StringComparison.OrdinalIgnoreCase));
        if (targetIndex < 0)
        {
            throw new InvalidOperationException($"Target column '{request.TargetColumn}' was not found in the dataset.");
        }

        int groupIndex = !string.IsNullOrWhiteSpace(request.GroupColumn)
            ? Array.FindIndex(headers, h => string.Equals(h, request.GroupColumn, StringComparison.OrdinalIgnoreCase))
            : -1;
        if (!string.IsNullOrWhiteSpace(request.GroupColumn) && groupIndex < 0)
        {
            throw new InvalidOperationException($"Group column '{request.GroupColumn}' was not found in the dataset.");
        }

        int timeIndex = !string.IsNullOrWhiteSpace(request.TimeColumn)
            ? Array.FindIndex(headers, h => string.Equals(h, request.TimeColumn, StringComparison.OrdinalIgnoreCase))
            : -1;
        if (!string.IsNullOrWhiteSpace(request.TimeColumn) && timeIndex < 0)
        {
            throw new InvalidOperationException($"Time column '{request.TimeColumn}' was not found in the dataset.");
        }

        // Target, group and time positions are excluded from automatic feature detection. They are
        // not excluded from an explicit FeatureColumns list.
        var blockedIndices = new HashSet<int> { targetIndex };
        if (groupIndex >= 0)
        {
            blockedIndices.Add(groupIndex);
        }

        if (timeIndex >= 0)
        {
            blockedIndices.Add(timeIndex);
        }

        // The data rows exclude the header line but still contain blank lines, which feature
        // detection skips.
        var dataRows = lines[offset..];
        string[] featureColumns = ResolveFeatureColumns(request, headers, blockedIndices, dataRows);
        if (featureColumns.Length == 0)
        {
            throw new InvalidOperationException("No numeric feature columns were detected. Specify feature columns explicitly.");
        }

        // Converts the chosen names back to column positions, so the matrix columns follow
        // featureColumns order and not file order. Automatically detected names always resolve,
        // and explicit names were checked to exist before this point.
        int[] featureIndices = featureColumns
            .Select(column => Array.FindIndex(headers, h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        var rows = new List<double[]>();
        var labels = new List<double>();
        // Only tasks other than regression, ranking and time series get a text-to-code label map.
        // For the three listed tasks, every target must parse as a number.
        Dictionary<string, double>? labelEncoding = request.TaskType is LightGbmTaskType.Regression or LightGbmTaskType.Ranking or LightGbmTaskType.TimeSeries
            ? null
            : new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        Dictionary<double, string>? labelDecoding = labelEncoding is null ? null : new Dictionary<double, string>();
        List<string>? classLabels = labelEncoding is null ? null : new List<string>();
        List<int>? groupIds = groupIndex >= 0 ? new List<int>() : null;
        // Shared across all rows, so the same non-integer group text always maps to the same id.
        var groupTokenIds = new Dictionary<string, int>();
        List<double>? times = timeIndex >= 0 ? new List<double>() : null;

        // lineNumber indexes the whole file, header included, so the +1 in error messages gives
        // the 1-based line as it appears in the file.
        for (int lineNumber = offset; lineNumber < lines.Length; lineNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string rawLine = lines[lineNumber];
            // Blank or whitespace-only lines are skipped and produce no row. Every other line must
            // have exactly as many fields as the header.
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            string[] parts = SplitLine(rawLine, delimiter);
            if (parts.Length != headers.Length)
            {
                throw new InvalidOperationException($"Line {lineNumber + 1} does not match the expected column count {headers.Length}.");
            }

            var feature = new double[featureIndices.Length];
            for (int i = 0; i < featureIndices.Length; i++)
            {
                string token = parts[featureIndices[i]];
                // Parsing uses the invariant culture without thousands separators, so a comma used
                // as the decimal mark (with the delimiter ';') fails here instead of "1,5" reading as 15.
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new InvalidOperationException($"Unable to parse feature '{featureColumns[i]}' value '{token}' as a number.");
                }

                feature[i] = value;
            }

            rows.Add(feature);

            // The target is read from its own column. If the target was also listed as a feature,
            // it is read into both places.
            string targetToken = parts[targetIndex];
            if (labelEncoding is null)
            {
                if (!double.TryParse(targetToken, NumberStyles.Float, CultureInfo.InvariantCulture, out double numericLabel))
                {
                    throw new InvalidOperationException($"Unable to parse target value '{targetToken}' as a number.");
                }

                labels.Add(numericLabel);
            }
            else
            {
                // Codes follow first appearance and the map ignores case. For example, "no",
                // "yes", "No" become 0, 1, 0, and labelDecoding and classLabels keep the first
                // spelling, "no". classLabels[code] is always the label for that code.
                if (!labelEncoding.TryGetValue(targetToken, out double encodedLabel))
                {
                    encodedLabel = labelEncoding.Count;
                    labelEncoding[targetToken] = encodedLabel;
                    labelDecoding![encodedLabel] = targetToken;
                    classLabels!.Add(targetToken);
                }

                labels.Add(encodedLabel);
            }

            if (groupIds is not null)
            {
                string groupToken = parts[groupIndex];
                // A token that parses as an integer is used as the group id directly, so "7" in
                // two rows puts both rows in group 7.
                if (!int.TryParse(groupToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out int groupId))
                {
                    // A group token that is not an integer gets an id of its own for each distinct
                    // token (negative, in first-seen order), so q1, q1, q2, q2 form two groups.
                    groupId = groupTokenIds.TryGetValue(groupToken, out int knownId) ? knownId : groupTokenIds[groupToken] = -1 - groupTokenIds.Count;
                }

                groupIds.Add(groupId);
            }

            if (times is not null)
            {
                // Time values are parsed per row and stay aligned with the feature rows. A token
                // that cannot be parsed aborts the whole load.
                times.Add(ParseTimeValue(parts[timeIndex]));
            }
        }

        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No usable rows were found in the dataset.");
        }

        // labelEncoding is non-null here because BinaryClassification is not one of the tasks that
        // skip encoding. Its count is the number of labels that are distinct when case is ignored.
        if (request.TaskType == LightGbmTaskType.BinaryClassification && labelEncoding!.Count != 2)
        {
            throw new InvalidOperationException($"Binary classification requires exactly two distinct labels, but {labelEncoding.Count} were found.");
        }

        // Normalization rewrites the parsed rows in place. The returned means and deviations must
        // be passed to the prediction loaders so new data is scaled the same way.
        FeatureScalingParameters? scaling = ApplyNormalizationIfRequested(rows, request.NormalizeFeatures);

        // Each row is copied into a fresh array, so the result does not share row arrays with the
        // working list.
        return new LoadedDataset(
            rows.Select(row => (double[])row.Clone()).ToArray(),
            labels.ToArray(),
            featureColumns,
            labelEncoding,
            labelDecoding,
            scaling,
            groupIds?.ToArray(),
            times?.ToArray(),
            classLabels);
    }

    /// <summary>
    /// Copies the training scaling for the stored model, so it shares no arrays with the dataset.
    /// </summary>
    public static FeatureScalingParameters CloneFeatureScaling(FeatureScalingParameters scaling) =>
        new((double[])scaling.Means.Clone(), (double[])scaling.StandardDeviations.Clone());

    /// <summary>
    /// Copies a label map; the copy keeps ignoring case, as the map built at training does.
    /// </summary>
    public static Dictionary<string, double> CloneLabelEncoding(IReadOnlyDictionary<string, double> labelEncoding) =>
        new(labelEncoding, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the prediction matrix using the feature names and scaling from training. Columns are
    /// found by name, so the output follows featureColumns order. For example, a file headed "b,a"
    /// with features [a, b] is read at indices [1, 0].
    /// </summary>
    public static async Task<double[][]> LoadPredictionDatasetAsync(
        PredictionRequest request,
        IReadOnlyList<string> featureColumns,
        FeatureScalingParameters? scaling,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(request.InputPath))
        {
            throw new FileNotFoundException($"Prediction dataset not found at '{request.InputPath}'.", request.InputPath);
        }

        // Check if file is Parquet format
        if (IsParquetFile(request.InputPath))
        {
            return await LoadPredictionDatasetFromParquetAsync(request, featureColumns, scaling, cancellationToken).ConfigureAwait(false);
        }

        var allLines = await ReadAllLinesAsync(request.InputPath, cancellationToken).ConfigureAwait(false);

        if (allLines.Count == 0)
        {
            throw new InvalidOperationException("Prediction dataset is empty.");
        }

        char delimiter = request.Delimiter;
        var lines = allLines.ToArray();

        int offset = 0;
        string[] headers;
        if (request.HasHeader)
        {
            headers = SplitLine(lines[0], delimiter);
            offset = 1;
        }
        else
        {
            // Without a header, the generated names run from column_1 to column_N, where N is the
            // feature count. Only features with exactly those names, as produced by headerless
            // training, will be found.
            headers = GenerateDefaultHeaders(featureColumns.Count);
        }

        int[] featureIndices = featureColumns
            .Select(column => Array.FindIndex(headers, h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        // All feature names must resolve before any row is read. The Parquet variant also names
        // the missing columns in its message.
        if (featureIndices.Any(index => index < 0))
        {
            throw new InvalidOperationException("Prediction dataset does not contain all required feature columns.");
        }

        var rows = new List<double[]>();

        for (int lineNumber = offset; lineNumber < lines.Length; lineNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string rawLine = lines[lineNumber];
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            string[] parts = SplitLine(rawLine, delimiter);
            // Only rows with fewer fields than there are features are rejected. Rows with extra
            // columns, such as a leftover target, are accepted.
            if (parts.Length < featureColumns.Count)
            {
                throw new InvalidOperationException($"Line {lineNumber + 1} does not contain all required feature columns.");
            }

            var feature = new double[featureIndices.Length];
            for (int i = 0; i < featureIndices.Length; i++)
            {
                string token = parts[featureIndices[i]];
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new InvalidOperationException($"Unable to parse feature '{featureColumns[i]}' value '{token}' as a number in prediction dataset.");
                }

                feature[i] = value;
            }

            rows.Add(feature);
        }

        // Rows are copied and then scaled in place with the training means and deviations. The
        // statistics are never recomputed from the prediction data.
        var result = rows.Select(row => (double[])row.Clone()).ToArray();
        if (scaling is not null)
        {
            ApplyScaling(result, scaling);
        }

        return result;
    }

    /// <summary>
    /// Same as LoadPredictionDatasetAsync, but it can also read a target column as actual values
    /// for comparison with the predictions. Actuals is null when no target column is named.
    /// </summary>
    public static async Task<(double[][] Features, double[]? Actuals)> LoadPredictionDatasetWithActualsAsync(
        PredictionRequest request,
        IReadOnlyList<string> featureColumns,
        FeatureScalingParameters? scaling,
        IReadOnlyDictionary<string, double>? labelEncoding,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(request.InputPath))
        {
            throw new FileNotFoundException($"Prediction dataset not found at '{request.InputPath}'.", request.InputPath);
        }

        // Check if file is Parquet format
        if (IsParquetFile(request.InputPath))
        {
            return await LoadPredictionDatasetWithActualsFromParquetAsync(request, featureColumns, scaling, labelEncoding, cancellationToken).ConfigureAwait(false);
        }

        var allLines = await ReadAllLinesAsync(request.InputPath, cancellationToken).ConfigureAwait(false);

        if (allLines.Count == 0)
        {
            throw new InvalidOperationException("Prediction dataset is empty.");
        }

        char delimiter = request.Delimiter;
        var lines = allLines.ToArray();

        int offset = 0;
        string[] headers;
        if (request.HasHeader)
        {
            headers = SplitLine(lines[0], delimiter);
            offset = 1;
        }
        else
        {
            // Without a header, one extra name is generated when a target is named. For example, 3
            // features plus a target give column_1 to column_4.
            headers = GenerateDefaultHeaders(featureColumns.Count + (request.TargetColumn is not null ? 1 : 0));
        }

        int[] featureIndices = featureColumns
            .Select(column => Array.FindIndex(headers, h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        if (featureIndices.Any(index => index < 0))
        {
            throw new InvalidOperationException("Prediction dataset does not contain all required feature columns.");
        }

        // Find target column if provided
        int targetIndex = -1;
        // The target is optional here. A blank or whitespace name leaves targetIndex at -1 and no
        // actuals are collected.
        if (!string.IsNullOrWhiteSpace(request.TargetColumn))
        {
            targetIndex = Array.FindIndex(headers, h => string.Equals(h, request.TargetColumn, StringComparison.OrdinalIgnoreCase));
            if (targetIndex < 0)
            {
                throw new InvalidOperationException($"Target column '{request.TargetColumn}' was not found in the prediction dataset.");
            }
        }

        var rows = new List<double[]>();
        var actuals = targetIndex >= 0 ? new List<double>() : null;

        for (int lineNumber = offset; lineNumber < lines.Length; lineNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string rawLine = lines[lineNumber];
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            string[] parts = SplitLine(rawLine, delimiter);
            if (parts.Length < featureColumns.Count)
            {
                throw new InvalidOperationException($"Line {lineNumber + 1} does not contain all required feature columns.");
            }

            var feature = new double[featureIndices.Length];
            for (int i = 0; i < featureIndices.Length; i++)
            {
                string token = parts[featureIndices[i]];
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new InvalidOperationException($"Unable to parse feature '{featureColumns[i]}' value '{token}' as a number in prediction dataset.");
                }

                feature[i] = value;
            }

            rows.Add(feature);

            if (actuals is not null && targetIndex >= 0)
            {
                string targetToken = parts[targetIndex];
                // Class labels are looked up in the training map and never given new codes, so the
                // actuals use the same codes as the model. A label not seen at training aborts the
                // load.
                if (labelEncoding is not null)
                {
                    if (labelEncoding.TryGetValue(targetToken, out double encodedLabel))
                    {
                        actuals.Add(encodedLabel);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unknown class label '{targetToken}' in prediction dataset.");
                    }
                }
                else
                {
                    if (!double.TryParse(targetToken, NumberStyles.Float, CultureInfo.InvariantCulture, out double numericLabel))
                    {
                        throw new InvalidOperationException($"Unable to parse target value '{targetToken}' as a number.");
                    }

                    actuals.Add(numericLabel);
                }
            }
        }

        var result = rows.Select(row => (double[])row.Clone()).ToArray();
        if (scaling is not null)
        {
            ApplyScaling(result, scaling);
        }

        return (result, actuals?.ToArray());
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file be opened while another handle still has it open for
    /// writing. The StreamReader uses its default encoding handling. Cancellation is checked both
    /// during each read and after each line.
    /// </summary>
    private static async Task<List<string>> ReadAllLinesAsync(string path, CancellationToken cancellationToken)
    {
        var lines = new List<string>();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.Asynchronous);
        using var reader = new StreamReader(stream);

        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lines.Add(line);
        }

        return lines;
    }

    /// <summary>
    /// Returns the feature names. An explicit list is used after checking that every name exists.
    /// Otherwise each non-blocked column whose every nonblank data row holds a number is chosen, in
    /// header order.
    /// </summary>
    private static string[] ResolveFeatureColumns(TrainingRequest request, string[] headers, HashSet<int> blockedIndices, string[] dataRows)
    {
        // Explicit columns are returned in request order and spelled as the request gives them.
        // They are only checked for existence, so the names are matched to positions later, again
        // ignoring case.
        if (request.FeatureColumns is { Count: > 0 })
        {
            foreach (var column in request.FeatureColumns)
            {
                if (!headers.Any(h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException($"Feature column '{column}' was not found in the dataset.");
                }
            }

            return request.FeatureColumns.ToArray();
        }

        // Automatic detection keeps header spelling and header order.
        var columns = new List<string>();
        for (int i = 0; i < headers.Length; i++)
        {
            if (blockedIndices.Contains(i))
            {
                continue;
            }

            bool isNumeric = true;

            // Every data row is scanned here, as in the Parquet path. A single blank or non-numeric
            // token anywhere drops the whole column from automatic selection.
            foreach (var dataLine in dataRows)
            {
                if (string.IsNullOrWhiteSpace(dataLine))
                {
                    continue;
                }

                // Each row is split again for every candidate column, so the work grows with
                // columns times rows.
                string[] parts = SplitLine(dataLine, request.Delimiter);
                // A row too short to reach this column rules the column out. The main parse would
                // reject that row anyway, because its field count differs from the header.
                if (parts.Length <= i)
                {
                    isNumeric = false;
                    break;
                }

                string token = parts[i];
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    isNumeric = false;
                    break;
                }
            }

            if (isNumeric)
            {
                columns.Add(headers[i]);
            }
        }

        return columns.ToArray();
    }

    /// <summary>
    /// TrimEntries strips whitespace around each field. Quotes are not interpreted, so a quoted
    /// value keeps its quote characters and a delimiter inside quotes still splits the field.
    /// </summary>
    private static string[] SplitLine(string line, char delimiter) => line.Split(delimiter, StringSplitOptions.TrimEntries);

    /// <summary>
    /// For example, a count of 3 gives "column_1", "column_2", "column_3". The prediction loaders
    /// rely on this exact naming when a file has no header.
    /// </summary>
    private static string[] GenerateDefaultHeaders(int columnCount)
    {
        string[] names = new string[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            names[i] = $"column_{i + 1}";
        }

        return names;
    }

    /// <summary>
    /// Z-score normalizes each column in place, using the sample standard deviation (divided by
    /// n-1). For example, the values 1, 2, 3 give mean 2, variance (1+0+1)/2 = 1 and deviation 1,
    /// so they become -1, 0, 1.
    /// </summary>
    private static FeatureScalingParameters? ApplyNormalizationIfRequested(List<double[]> matrix, bool normalize)
    {
        if (!normalize || matrix.Count == 0)
        {
            return null;
        }

        int featureCount = matrix[0].Length;
        var means = new double[featureCount];
        var stdDev = new double[featureCount];

        for (int i = 0; i < featureCount; i++)
        {
            double mean = 0.0;
            for (int r = 0; r < matrix.Count; r++)
            {
                mean += matrix[r][i];
            }

            mean /= matrix.Count;
            means[i] = mean;

            double variance = 0.0;
            for (int r = 0; r < matrix.Count; r++)
            {
                double delta = matrix[r][i] - mean;
                variance += delta * delta;
            }

            // Math.Max keeps a single-row matrix from dividing by zero. With n = 1 the divisor is
            // 1 and the variance is 0.
            variance /= Math.Max(1, matrix.Count - 1);

            double std = Math.Sqrt(variance);
            // A constant or near-constant column gets a deviation of 1, so its values become 0
            // instead of NaN or huge numbers. That 1 is also what is stored for prediction.
            stdDev[i] = std > 1e-9 ? std : 1.0;

            for (int r = 0; r < matrix.Count; r++)
            {
                matrix[r][i] = (matrix[r][i] - mean) / stdDev[i];
            }
        }

        return new FeatureScalingParameters(means, stdDev);
    }

    /// <summary>
    /// Applies the stored training statistics: column i of every row is shifted by Means[i] and
    /// divided by StandardDeviations[i]. Rows must therefore be in the training feature order and
    /// length.
    /// </summary>
    private static void ApplyScaling(double[][] matrix, FeatureScalingParameters scaling)
    {
        if (matrix.Length == 0)
        {
            return;
        }

        for (int r = 0; r < matrix.Length; r++)
        {
            for (int i = 0; i < matrix[r].Length; i++)
            {
                matrix[r][i] = (matrix[r][i] - scaling.Means[i]) / scaling.StandardDeviations[i];
            }
        }
    }

    private static double ParseTimeValue(string token)
    {
        // Try parsing as numeric first
        if (double.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double numericValue))
        {
            return numericValue;
        }

        // Try parsing as various date formats
        string[] dateFormats = new[]
        {
            "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy/MM/dd",
            "yyyy/MM/dd HH:mm:ss",
            "dd-MM-yyyy",
            "dd/MM/yyyy",
            "dd.MM.yyyy",
            "dd-MM-yyyy HH:mm:ss",
            "dd/MM/yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm:ss",
            "MM-dd-yyyy",
            "MM/dd/yyyy",
            "MM-dd-yyyy HH:mm:ss",
            "MM/dd/yyyy HH:mm:ss",
            "dd-MM-yy",
            "dd/MM/yy",
            "MM-dd-yy",
            "MM/dd/yy",
            "yy-MM-dd",
            "dd-MMM-yyyy",
            "dd MMM yyyy",
            "MMM dd, yyyy",
            "MMMM dd, yyyy"
        };

        // With DateTimeStyles.None, the parsed value has an unspecified kind, and ToUniversalTime
        // treats it as local time. The resulting seconds therefore depend on the machine's time
        // zone.
        if (DateTime.TryParseExact(token, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDateTime))
        {
            // Convert to Unix timestamp (seconds since epoch)
            return (parsedDateTime.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }

        // Try general DateTime parsing as fallback
        if (DateTime.TryParse(token, CultureInfo.InvariantCulture, DateTimeStyles.None, out var generalDateTime))
        {
            return (generalDateTime.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }

        // Try DateTimeOffset as last resort
        if (DateTimeOffset.TryParse(token, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTimeOffset))
        {
            return (dateTimeOffset.UtcDateTime - DateTime.UnixEpoch).TotalSeconds;
        }

        throw new InvalidOperationException($"Unable to parse time value '{token}'. Supported formats: numeric values (1, 2, 3...), ISO dates (2024-01-01), European dates (01/01/2024, 01.01.2024), US dates (01/01/2024), or datetime strings (2024-01-01 12:00:00).");
    }

    /// <summary>
    /// The format is decided only by extension, ignoring case, so ".PQ" counts as well. File
    /// contents are not inspected, and any other extension is read as delimited text.
    /// </summary>
    private static bool IsParquetFile(string path)
    {
        return path.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".pq", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the whole Parquet file into memory and turns every cell into a string. Every row gets
    /// exactly one entry per header, in header order, which is what the position-based lookups in
    /// the Parquet loaders depend on.
    /// </summary>
    private static async Task<(string[] Headers, List<string[]> Rows)> ReadParquetFileAsync(
        string path,
        CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(path);
        // Reads every row group at once; each row maps column names to values, and a null cell
        // has no entry.
        var parquetData = await ParquetSerializer.DeserializeUntypedAsync(stream, null, null, cancellationToken).ConfigureAwait(false);

        // Get schema
        var schema = parquetData.Schema;
        // Headers and columns both come from the top-level DataFields, so a nested field is left
        // out and does not shift later columns out of line with their header positions.
        var dataFields = schema.Fields.OfType<DataField>().ToArray();
        var headers = dataFields.Select(f => f.Name).ToArray();

        var rows = new List<string[]>();
        foreach (var record in parquetData.Data)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var row = new string[headers.Length];
            for (int colIndex = 0; colIndex < dataFields.Length; colIndex++)
            {
                // Null Parquet values become empty strings, which makes feature parsing fail on
                // such a cell.
                object? value = record.GetValueOrDefault(dataFields[colIndex].Name);
                row[colIndex] = ConvertParquetValueToString(value);
            }
            rows.Add(row);
        }

        return (headers, rows);
    }

    /// <summary>
    /// Turns a Parquet cell into text the shared parsers accept. Numbers use the invariant culture,
    /// and booleans become "1" or "0" so they count as numeric features. DateTime values use the
    /// round-trip "O" form, which automatic detection rejects as a feature but the time parser can
    /// read.
    /// </summary>
    private static string ConvertParquetValueToString(object? value)
    {
        if (value == null)
            return string.Empty;

        return value switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            decimal dec => dec.ToString(CultureInfo.InvariantCulture),
            int i => i.ToString(CultureInfo.InvariantCulture),
            long l => l.ToString(CultureInfo.InvariantCulture),
            short s => s.ToString(CultureInfo.InvariantCulture),
            byte b => b.ToString(CultureInfo.InvariantCulture),
            bool boolVal => boolVal ? "1" : "0",
            DateTime dt => dt.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Mirrors the delimited training load but takes headers from the Parquet schema, ignoring
    /// HasHeader and Delimiter. It skips no rows and needs no field-count check. Error messages
    /// count data rows from 1.
    /// </summary>
    private static async Task<LoadedDataset> LoadTrainingDatasetFromParquetAsync(
        TrainingRequest request,
        CancellationToken cancellationToken)
    {
        var (headers, dataRows) = await ReadParquetFileAsync(request.DatasetPath, cancellationToken).ConfigureAwait(false);

        // A file whose schema has columns but no rows fails here, before any column lookup.
        if (dataRows.Count == 0)
        {
            throw new InvalidOperationException("The provided Parquet dataset is empty.");
        }

        int targetIndex = Array.FindIndex(headers, h => string.Equals(h, request.TargetColumn, StringComparison.OrdinalIgnoreCase));
        if (targetIndex < 0)
        {
            // Unlike the delimited loader, this message lists the available column names to help
            // match the target.
            throw new InvalidOperationException($"Target column '{request.TargetColumn}' was not found in the Parquet dataset. Available columns: {string.Join(", ", headers)}");
        }

        int groupIndex = !string.IsNullOrWhiteSpace(request.GroupColumn)
            ? Array.FindIndex(headers, h => string.Equals(h, request.GroupColumn, StringComparison.OrdinalIgnoreCase))
            : -1;
        if (!string.IsNullOrWhiteSpace(request.GroupColumn) && groupIndex < 0)
        {
            throw new InvalidOperationException($"Group column '{request.GroupColumn}' was not found in the Parquet dataset.");
        }

        int timeIndex = !string.IsNullOrWhiteSpace(request.TimeColumn)
            ? Array.FindIndex(headers, h => string.Equals(h, request.TimeColumn, StringComparison.OrdinalIgnoreCase))
            : -1;
        if (!string.IsNullOrWhiteSpace(request.TimeColumn) && timeIndex < 0)
        {
            throw new InvalidOperationException($"Time column '{request.TimeColumn}' was not found in the Parquet dataset.");
        }

        var blockedIndices = new HashSet<int> { targetIndex };
        if (groupIndex >= 0)
        {
            blockedIndices.Add(groupIndex);
        }

        if (timeIndex >= 0)
        {
            blockedIndices.Add(timeIndex);
        }

        // Gets the rows already split, so detection checks each cell directly and does not
        // re-split lines.
        string[] featureColumns = ResolveFeatureColumnsFromParquet(request, headers, blockedIndices, dataRows);
        if (featureColumns.Length == 0)
        {
            throw new InvalidOperationException("No numeric feature columns were detected in Parquet file. Specify feature columns explicitly.");
        }

        int[] featureIndices = featureColumns
            .Select(column => Array.FindIndex(headers, h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        var rows = new List<double[]>();
        var labels = new List<double>();
        Dictionary<string, double>? labelEncoding = request.TaskType is LightGbmTaskType.Regression or LightGbmTaskType.Ranking or LightGbmTaskType.TimeSeries
            ? null
            : new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        Dictionary<double, string>? labelDecoding = labelEncoding is null ? null : new Dictionary<double, string>();
        List<string>? classLabels = labelEncoding is null ? null : new List<string>();
        List<int>? groupIds = groupIndex >= 0 ? new List<int>() : null;
        var groupTokenIds = new Dictionary<string, int>();
        List<double>? times = timeIndex >= 0 ? new List<double>() : null;

        // rowIndex counts data rows only, so "row 1" in a message is the first record.
        for (int rowIndex = 0; rowIndex < dataRows.Count; rowIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string[] parts = dataRows[rowIndex];

            var feature = new double[featureIndices.Length];
            for (int i = 0; i < featureIndices.Length; i++)
            {
                string token = parts[featureIndices[i]];
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new InvalidOperationException($"Unable to parse feature '{featureColumns[i]}' value '{token}' as a number in Parquet row {rowIndex + 1}.");
                }

                feature[i] = value;
            }

            rows.Add(feature);

            string targetToken = parts[targetIndex];
            if (labelEncoding is null)
            {
                if (!double.TryParse(targetToken, NumberStyles.Float, CultureInfo.InvariantCulture, out double numericLabel))
                {
                    throw new InvalidOperationException($"Unable to parse target value '{targetToken}' as a number in Parquet row {rowIndex + 1}.");
                }

                labels.Add(numericLabel);
            }
            else
            {
                // Uses the same first-seen, case-insensitive coding as the delimited loader, so
                // the same labels in the same order get the same codes in either format.
                if (!labelEncoding.TryGetValue(targetToken, out double encodedLabel))
                {
                    encodedLabel = labelEncoding.Count;
                    labelEncoding[targetToken] = encodedLabel;
                    labelDecoding![encodedLabel] = targetToken;
                    classLabels!.Add(targetToken);
                }

                labels.Add(encodedLabel);
            }

            if (groupIds is not null)
            {
                string groupToken = parts[groupIndex];
                if (!int.TryParse(groupToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out int groupId))
                {
                    // A group token that is not an integer gets an id of its own for each distinct
                    // token (negative, in first-seen order), so q1, q1, q2, q2 form two groups.
                    groupId = groupTokenIds.TryGetValue(groupToken, out int knownId) ? knownId : groupTokenIds[groupToken] = -1 - groupTokenIds.Count;
                }

                groupIds.Add(groupId);
            }

            if (times is not null)
            {
                // Cells read from Parquet DateTime columns arrive in round-trip text and reach the
                // general DateTime fallback of ParseTimeValue.
                times.Add(ParseTimeValue(parts[timeIndex]));
            }
        }

        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No usable rows were found in the Parquet dataset.");
        }

        if (request.TaskType == LightGbmTaskType.BinaryClassification && labelEncoding!.Count != 2)
        {
            throw new InvalidOperationException($"Binary classification requires exactly two distinct labels, but {labelEncoding.Count} were found.");
        }

        FeatureScalingParameters? scaling = ApplyNormalizationIfRequested(rows, request.NormalizeFeatures);

        return new LoadedDataset(
            rows.Select(row => (double[])row.Clone()).ToArray(),
            labels.ToArray(),
            featureColumns,
            labelEncoding,
            labelDecoding,
            scaling,
            groupIds?.ToArray(),
            times?.ToArray(),
            classLabels);
    }

    /// <summary>
    /// Parquet counterpart of LoadPredictionDatasetAsync. Columns are matched only by schema name,
    /// so HasHeader and Delimiter play no part, and headerless column_N naming does not apply.
    /// </summary>
    private static async Task<double[][]> LoadPredictionDatasetFromParquetAsync(
        PredictionRequest request,
        IReadOnlyList<string> featureColumns,
        FeatureScalingParameters? scaling,
        CancellationToken cancellationToken)
    {
        var (headers, dataRows) = await ReadParquetFileAsync(request.InputPath, cancellationToken).ConfigureAwait(false);

        if (dataRows.Count == 0)
        {
            throw new InvalidOperationException("Prediction Parquet dataset is empty.");
        }

        int[] featureIndices = featureColumns
            .Select(column => Array.FindIndex(headers, h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        if (featureIndices.Any(index => index < 0))
        {
            // Collects only the feature names whose index is -1, so the error names exactly the
            // columns to add.
            var missing = featureColumns.Where((col, i) => featureIndices[i] < 0).ToList();
            throw new InvalidOperationException($"Prediction Parquet dataset does not contain required feature columns: {string.Join(", ", missing)}. Available columns: {string.Join(", ", headers)}");
        }

        var rows = new List<double[]>();

        for (int rowIndex = 0; rowIndex < dataRows.Count; rowIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string[] parts = dataRows[rowIndex];

            var feature = new double[featureIndices.Length];
            for (int i = 0; i < featureIndices.Length; i++)
            {
                string token = parts[featureIndices[i]];
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new InvalidOperationException($"Unable to parse feature '{featureColumns[i]}' value '{token}' as a number in Parquet prediction row {rowIndex + 1}.");
                }

                feature[i] = value;
            }

            rows.Add(feature);
        }

        // Copies the rows, then applies the training scaling in place, just as the delimited path
        // does.
        var result = rows.Select(row => (double[])row.Clone()).ToArray();
        if (scaling is not null)
        {
            ApplyScaling(result, scaling);
        }

        return result;
    }

    /// <summary>
    /// Parquet counterpart of LoadPredictionDatasetWithActualsAsync. Features are read the same
    /// way, and the optional target is encoded through the training label map or parsed as a
    /// number.
    /// </summary>
    private static async Task<(double[][] Features, double[]? Actuals)> LoadPredictionDatasetWithActualsFromParquetAsync(
        PredictionRequest request,
        IReadOnlyList<string> featureColumns,
        FeatureScalingParameters? scaling,
        IReadOnlyDictionary<string, double>? labelEncoding,
        CancellationToken cancellationToken)
    {
        var (headers, dataRows) = await ReadParquetFileAsync(request.InputPath, cancellationToken).ConfigureAwait(false);

        if (dataRows.Count == 0)
        {
            throw new InvalidOperationException("Prediction Parquet dataset is empty.");
        }

        int[] featureIndices = featureColumns
            .Select(column => Array.FindIndex(headers, h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        if (featureIndices.Any(index => index < 0))
        {
            var missing = featureColumns.Where((col, i) => featureIndices[i] < 0).ToList();
            throw new InvalidOperationException($"Prediction Parquet dataset does not contain required feature columns: {string.Join(", ", missing)}. Available columns: {string.Join(", ", headers)}");
        }

        // Find target column if provided
        int targetIndex = -1;
        if (!string.IsNullOrWhiteSpace(request.TargetColumn))
        {
            targetIndex = Array.FindIndex(headers, h => string.Equals(h, request.TargetColumn, StringComparison.OrdinalIgnoreCase));
            if (targetIndex < 0)
            {
                throw new InvalidOperationException($"Target column '{request.TargetColumn}' was not found in the Parquet prediction dataset. Available columns: {string.Join(", ", headers)}");
            }
        }

        var rows = new List<double[]>();
        var actuals = targetIndex >= 0 ? new List<double>() : null;

        for (int rowIndex = 0; rowIndex < dataRows.Count; rowIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string[] parts = dataRows[rowIndex];

            var feature = new double[featureIndices.Length];
            for (int i = 0; i < featureIndices.Length; i++)
            {
                string token = parts[featureIndices[i]];
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new InvalidOperationException($"Unable to parse feature '{featureColumns[i]}' value '{token}' as a number in Parquet prediction row {rowIndex + 1}.");
                }

                feature[i] = value;
            }

            rows.Add(feature);

            if (actuals is not null && targetIndex >= 0)
            {
                string targetToken = parts[targetIndex];
                if (labelEncoding is not null)
                {
                    // An unseen class label aborts the load rather than getting a new code, which
                    // keeps the actuals comparable with the model's outputs.
                    if (labelEncoding.TryGetValue(targetToken, out double encodedLabel))
                    {
                        actuals.Add(encodedLabel);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unknown class label '{targetToken}' in Parquet prediction dataset.");
                    }
                }
                else
                {
                    if (!double.TryParse(targetToken, NumberStyles.Float, CultureInfo.InvariantCulture, out double numericLabel))
                    {
                        throw new InvalidOperationException($"Unable to parse target value '{targetToken}' as a number in Parquet row {rowIndex + 1}.");
                    }

                    actuals.Add(numericLabel);
                }
            }
        }

        var result = rows.Select(row => (double[])row.Clone()).ToArray();
        if (scaling is not null)
        {
            ApplyScaling(result, scaling);
        }

        return (result, actuals?.ToArray());
    }

    /// <summary>
    /// Same selection rules as ResolveFeatureColumns, but it works on the pre-split Parquet rows.
    /// Error messages list the available columns.
    /// </summary>
    private static string[] ResolveFeatureColumnsFromParquet(TrainingRequest request, string[] headers, HashSet<int> blockedIndices, List<string[]> dataRows)
    {
        if (request.FeatureColumns is { Count: > 0 })
        {
            foreach (var column in request.FeatureColumns)
            {
                if (!headers.Any(h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException($"Feature column '{column}' was not found in the Parquet dataset. Available columns: {string.Join(", ", headers)}");
                }
            }

            // Explicit names are returned as the request spells them. The later name-to-index
            // lookup ignores case, as it does for delimited files.
            return request.FeatureColumns.ToArray();
        }

        var columns = new List<string>();
        for (int i = 0; i < headers.Length; i++)
        {
            if (blockedIndices.Contains(i))
            {
                continue;
            }

            // A column counts as numeric only if every row holds a parseable number. An empty file
            // would keep every unblocked column, but the caller rejects empty files before this
            // point.
            bool isNumeric = true;

            // Every row is checked to determine if column is numeric, as in the delimited path
            foreach (var parts in dataRows)
            {
                if (parts.Length <= i)
                {
                    isNumeric = false;
                    break;
                }

                string token = parts[i];
                // Parquet nulls become empty strings, which the main load rejects, so a column with
                // a null is not numeric here.
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    isNumeric = false;
                    break;
                }
            }

            if (isNumeric)
            {
                columns.Add(headers[i]);
            }
        }

        return columns.ToArray();
    }
}
