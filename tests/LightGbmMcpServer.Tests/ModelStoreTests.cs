/*
 * Drives the lightgbm_models actions list, get, delete, export and import through
 * GroupedLightGbmTools, training real models first with the Train helper and checking the
 * responses as well as the files under the workspace's model root. The last test builds a second
 * tool set over the same workspace to check that a stored model, with its scaling and label map,
 * is found and used again.
 */
using System.Text.Json;
using LightGbmMcpServer.Contracts;
using LightGbmMcpServer.Tools;
using static LightGbmMcpServer.Tests.Workspace;

namespace LightGbmMcpServer.Tests;

/// <summary>
/// The lightgbm_models actions through GroupedLightGbmTools with the real engine and registry.
/// </summary>
public class ModelStoreTests
{
    [Fact]
    public async Task ListShowsEveryTrainedModel()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var regression = await Train(tools, "regression", new { datasetPath = workspace.Regression(), targetColumn = "y" });
        var binary = await Train(tools, "classification", new { datasetPath = workspace.Binary(), targetColumn = "label" });

        var list = await Models<ModelListResponse>(tools, "list");

        // The list is ordered by creation time, so the regression model trained first comes first.
        Assert.Equal([regression.ModelId, binary.ModelId], list.Models.Select(m => m.ModelId));
        // The listed binary model must carry the same task, target, features, labels and metrics
        // that training reported.
        var listed = list.Models[1];
        Assert.Equal(("BinaryClassification", "label"), (listed.TaskType, listed.TargetColumn));
        Assert.Equal(binary.FeatureColumns, listed.FeatureColumns);
        Assert.Equal(binary.ClassLabels, listed.ClassLabels!);
        Assert.Equal(binary.Metrics, listed.Metrics);
    }

    [Fact]
    public async Task GetDescribesOneModelAndNamesAnUnknownOne()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var trained = await Train(tools, "regression", new { datasetPath = workspace.Regression(), targetColumn = "y" });

        var model = await Models<ModelDescriptor>(tools, "get", new { modelId = trained.ModelId });

        Assert.Equal(("Regression", "y", trained.CreatedAt), (model.TaskType, model.TargetColumn, model.CreatedAt));
        // The tool method is called directly, so the KeyNotFoundException arrives as thrown, with
        // the registry's message, rather than as an error result.
        var error = await Assert.ThrowsAsync<KeyNotFoundException>(() => Models<object>(tools, "get", new { modelId = "nope" }));
        Assert.Equal("Model 'nope' was not found.", error.Message);
    }

    [Fact]
    public async Task DeleteRemovesTheModelAndItsFolder()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var trained = await Train(tools, "regression", new { datasetPath = workspace.Regression(), targetColumn = "y" });

        var deleted = await Models<DeleteModelResponse>(tools, "delete", new { modelId = trained.ModelId });

        Assert.Equal(trained.ModelId, deleted.ModelId);
        // Delete removes the model's own folder under the model root as well as its registry
        // entry.
        Assert.False(Directory.Exists(Path.Combine(workspace.ModelRoot, trained.ModelId)));
        Assert.Empty((await Models<ModelListResponse>(tools, "list")).Models);
        // Once the entry is gone, a second delete and a get of the same id both fail.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Models<object>(tools, "delete", new { modelId = trained.ModelId }));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Models<object>(tools, "get", new { modelId = trained.ModelId }));
    }

    [Fact]
    public async Task ExportWritesTheModelFileAndItsMetadata()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var trained = await Train(tools, "classification", new { datasetPath = workspace.Binary(), targetColumn = "label" });
        var folder = Path.Combine(workspace.Root, "exported");

        var exported = await Models<ExportModelResponse>(tools, "export", new { modelId = trained.ModelId, outputPath = folder });

        // The exported file is named after the model id and its text equals the stored model.txt.
        Assert.Equal(Path.Combine(folder, $"{trained.ModelId}_model.txt"), exported.ExportedPath);
        Assert.Equal(File.ReadAllText(Path.Combine(workspace.ModelRoot, trained.ModelId, "model.txt")), File.ReadAllText(exported.ExportedPath));
        // Metadata goes to a sibling file with PascalCase property names and the class labels as a
        // string array.
        using var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, $"{trained.ModelId}_metadata.json")));
        Assert.Equal("BinaryClassification", metadata.RootElement.GetProperty("TaskType").GetString());
        Assert.Equal(trained.ClassLabels, metadata.RootElement.GetProperty("ClassLabels").EnumerateArray().Select(e => e.GetString()));

        // With includeMetadata false no metadata path is returned; outputPath has no default, and
        // leaving it out throws.
        var withoutMetadata = await Models<ExportModelResponse>(tools, "export", new { modelId = trained.ModelId, outputPath = folder, includeMetadata = false });
        Assert.Null(withoutMetadata.MetadataPath);
        Assert.Equal("outputPath is required",
            (await Assert.ThrowsAsync<ArgumentException>(() => Models<object>(tools, "export", new { modelId = trained.ModelId }))).Message);
    }

    [Fact]
    public async Task ImportedModelFileGetsItsTaskAndFeaturesAndPredicts()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var dataset = workspace.Binary();
        var trained = await Train(tools, "classification", new { datasetPath = dataset, targetColumn = "label" });
        var exported = await Models<ExportModelResponse>(tools, "export", new { modelId = trained.ModelId, outputPath = workspace.Root });

        // The imported id starts with the given name, and the task is worked out from the model
        // file alone, since nothing else is passed.
        var imported = await Models<ImportModelResponse>(tools, "import", new { modelPath = exported.ExportedPath, name = "churn" });

        Assert.StartsWith("churn_", imported.ModelId);
        Assert.Equal("BinaryClassification", imported.TaskType);
        var model = await Models<ModelDescriptor>(tools, "get", new { modelId = imported.ModelId });
        // The bridge trains on an unnamed matrix, so LightGBM names the features Column_0, Column_1.
        Assert.Equal(["Column_0", "Column_1"], model.FeatureColumns);
        // The imported model only knows the generated feature names, so the data's header is
        // rewritten to them, keeping the label column.
        var renamed = workspace.Write("renamed.csv", File.ReadAllLines(dataset).Skip(1).Prepend("Column_0,Column_1,label"));
        var original = await Predict<PredictResponse>(tools, "predict", new { modelId = trained.ModelId, inputPath = dataset });
        var predicted = await Predict<PredictResponse>(tools, "predict", new { modelId = imported.ModelId, inputPath = renamed });
        // Same trees on the same rows: predictions must equal the original model's exactly.
        Assert.Equal(original.Predictions, predicted.Predictions);

        await Assert.ThrowsAsync<FileNotFoundException>(() => Models<object>(tools, "import", new { modelPath = Path.Combine(workspace.Root, "none.txt") }));
    }

    [Fact]
    public async Task ModelsSurviveARestartWithScalingAndClassLabels()
    {
        using var workspace = new Workspace();
        // A feature offset far from zero with normalizeFeatures on makes the stored scaling
        // matter, and the text labels High and Low make a label map necessary.
        var dataset = workspace.Write("scaled.csv", Rows("x,label", 100, (_, a, _, _) => Format(1000 + 100 * a) + (a > 0.5 ? ",High" : ",Low")));
        var before = workspace.Tools();
        var trained = await Train(before, "classification", new { datasetPath = dataset, targetColumn = "label", normalizeFeatures = true });
        var scoredBefore = await Predict<PredictResponse>(before, "predict", new { modelId = trained.ModelId, inputPath = dataset, targetColumn = "label" });

        // A second tool set over the same model root acts as the restarted server; the model must
        // be found there again.
        var after = workspace.Tools();

        Assert.Equal(trained.ModelId, Assert.Single((await Models<ModelListResponse>(after, "list")).Models).ModelId);
        // Lower-case labels still match the stored label map, which ignores case.
        var lowerCase = workspace.Write("lower.csv", File.ReadAllLines(dataset).Select(line => line.ToLowerInvariant()));
        var scoredAfter = await Predict<PredictResponse>(after, "predict", new { modelId = trained.ModelId, inputPath = lowerCase, targetColumn = "label" });
        // Equal predictions, labels and metrics on the lower-cased file show that the stored
        // scaling and label coding were reused rather than rebuilt.
        Assert.Equal(scoredBefore.Predictions, scoredAfter.Predictions);
        Assert.Equal(scoredBefore.PredictedLabels, scoredAfter.PredictedLabels);
        Assert.Equal(scoredBefore.ClassificationMetrics, scoredAfter.ClassificationMetrics);
    }
}
