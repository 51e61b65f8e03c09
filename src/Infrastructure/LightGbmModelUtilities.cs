/*
 * Produces descriptive data around a trained model. BuildTaskMetadata turns the request's group
 * and time columns and the dataset's group and time values into a string map, or null when there
 * is nothing to record. BuildPredictionSummary writes a one-line prediction summary and reads the
 * same "timeColumn" and "groupCount" keys from ModelParameters.TaskMetadata to vary its wording
 * for time series and ranking.
 */
using System.Globalization;
using LightGbmMcpServer.Infrastructure.Models;

namespace LightGbmMcpServer.Infrastructure;

internal static class LightGbmModelUtilities
{
    public static Dictionary<string, string>? BuildTaskMetadata(TrainingRequest request, LoadedDataset dataset)
    {
        // The comparer makes key lookups such as "timeColumn" ignore case.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(request.GroupColumn))
        {
            metadata["groupColumn"] = request.GroupColumn!;
        }

        if (!string.IsNullOrWhiteSpace(request.TimeColumn))
        {
            metadata["timeColumn"] = request.TimeColumn!;
        }

        if (dataset.GroupAssignments is { Count: > 0 })
        {
            // This counts distinct group identifiers, not rows.
            metadata["groupCount"] = dataset.GroupAssignments.Distinct().Count().ToString(CultureInfo.InvariantCulture);
        }

        if (dataset.TimeValues is { Count: > 0 })
        {
            // The value is stored as "min|max" in invariant G17 form so it round-trips as doubles.
            // Times {5, 1} give "1|5".
            metadata["timeRange"] = $"{dataset.TimeValues.Min().ToString("G17", CultureInfo.InvariantCulture)}|{dataset.TimeValues.Max().ToString("G17", CultureInfo.InvariantCulture)}";
        }

        return metadata.Count == 0 ? null : metadata;
    }

    public static string BuildPredictionSummary(ModelInfo info, int rowCount, ModelParameters parameters)
    {
        // Time series and ranking change their wording only when the matching metadata key is
        // present, for example "across 4 groups" when groupCount is "4".
        var primary = info.TaskType switch
        {
            LightGbmTaskType.Regression => $"Generated {rowCount} regression predictions.",
            LightGbmTaskType.TimeSeries => parameters.TaskMetadata is not null && parameters.TaskMetadata.TryGetValue("timeColumn", out _)
                ? $"Generated {rowCount} forecasts ordered by the configured time column."
                : $"Generated {rowCount} time series forecasts.",
            LightGbmTaskType.Ranking => parameters.TaskMetadata is not null && parameters.TaskMetadata.TryGetValue("groupCount", out var groupCount)
                ? $"Generated {rowCount} ranking scores across {groupCount} groups."
                : $"Generated {rowCount} ranking scores.",
            LightGbmTaskType.BinaryClassification => $"Generated {rowCount} binary classification predictions.",
            LightGbmTaskType.MultiClassClassification => $"Generated {rowCount} multi-class predictions for {info.ClassLabels?.Count ?? 0} classes.",
            _ => $"Generated {rowCount} predictions.",
        };

        var details = new List<string>();
        if (info.FeatureColumns is { Count: > 0 })
        {
            var featureList = string.Join(", ", info.FeatureColumns);
            if (!string.IsNullOrWhiteSpace(featureList))
            {
                details.Add($"Features: {featureList}.");
            }
        }

        if (parameters.TrainingParameters is { Count: > 0 })
        {
            // Keys are sorted case-insensitively so the text does not depend on dictionary order:
            // {b:2, a:1} gives "a=1, b=2".
            var formatted = string.Join(", ", parameters.TrainingParameters
                .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kvp => $"{kvp.Key}={kvp.Value}"));

            if (!string.IsNullOrWhiteSpace(formatted))
            {
                details.Add($"Training parameters: {formatted}.");
            }
        }

        // A best iteration is mentioned only when it is present and positive.
        if (parameters.NativeBestIteration is { } iteration && iteration > 0)
        {
            details.Add($"Best iteration: {iteration}.");
        }

        // The parts are joined with single spaces, giving for example "Generated 3 regression
        // predictions. Features: x, y."
        return details.Count == 0
            ? primary
            : string.Join(' ', new[] { primary }.Concat(details));
    }
}
