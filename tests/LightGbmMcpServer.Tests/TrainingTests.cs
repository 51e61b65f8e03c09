/*
 * Trains and predicts through GroupedLightGbmTools with the real engine for each task type, file
 * format and option, reading results from the typed responses and from the files the tools write.
 * Most datasets are built in code with Rows so that the target is a known function of the
 * features, which is what lets the tests demand a high R², F1 or Spearman value.
 */
using System.Globalization;
using LightGbmMcpServer.Contracts;
using Parquet.Schema;
using Parquet.Serialization;
using static LightGbmMcpServer.Tests.Workspace;

namespace LightGbmMcpServer.Tests;

/// <summary>
/// Each training and prediction job through GroupedLightGbmTools with the real engine.
/// </summary>
public class TrainingTests
{
    [Fact]
    public async Task RegressionPredictsWithMetricsAndWritesResiduals()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var dataset = workspace.Regression();

        var trained = await Train(tools, "regression", new { datasetPath = dataset, targetColumn = "y" });
        Assert.Equal("Regression", trained.TaskType);
        Assert.Equal(["a", "b", "c"], trained.FeatureColumns);
        // Regression reports exactly mae, r2 and rmse; the keys are sorted so the check ignores
        // dictionary order.
        Assert.Equal(["mae", "r2", "rmse"], trained.Metrics.Keys.Order());
        Assert.True(trained.Metrics["r2"] > 0.9);
        Assert.NotNull(trained.ElapsedFormatted);
        Assert.Equal(1, trained.ThreadsUsed);

        var output = Path.Combine(workspace.Root, "out", "predictions.csv");
        var predicted = await Predict<PredictResponse>(tools, "predict",
            new { modelId = trained.ModelId, inputPath = dataset, targetColumn = "y", outputPath = output, includeResiduals = true });
        Assert.Equal(200, predicted.Predictions.Count);
        Assert.StartsWith("Generated 200 regression predictions.", predicted.Summary);
        Assert.True(predicted.RegressionMetrics!.R2 > 0.9);
        Assert.NotNull(predicted.RegressionMetrics.Mape);

        var lines = File.ReadAllLines(output);
        Assert.Equal("RowIndex,Prediction,Actual,Residual", lines[0]);
        var first = lines[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        // Residual is actual minus prediction, so in the first data row the fourth column equals
        // the third minus the second.
        Assert.Equal(first[2] - first[1], first[3], 9);
    }

    [Fact]
    public async Task BinaryClassificationWithTextLabelsPredictsLabelsProbabilitiesAndThresholdedMetrics()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var dataset = workspace.Binary();

        var trained = await Train(tools, "classification", new { datasetPath = dataset, targetColumn = "label" });
        Assert.Equal("BinaryClassification", trained.TaskType);
        Assert.Equal(2, trained.ClassLabels.Count);
        // Binary training reports log loss along with accuracy, precision, recall and F1; AUC
        // shows up only in the prediction metrics.
        Assert.Equal(["accuracy", "f1_score", "log_loss", "precision", "recall"], trained.Metrics.Keys.Order());

        var atHalf = await Predict<PredictResponse>(tools, "predict", new { modelId = trained.ModelId, inputPath = dataset, targetColumn = "label" });
        // 'Label' differs in case from the header, and metrics are still computed, so the target
        // lookup at prediction ignores case.
        var strict = await Predict<PredictResponse>(tools, "predict",
            new { modelId = trained.ModelId, inputPath = dataset, targetColumn = "Label", classificationThreshold = 0.999 });

        var lines = File.ReadAllLines(dataset).Skip(1).ToArray();
        // At 0.5 every predicted label equals the third CSV field, the true label, so the model
        // fits its training file exactly.
        Assert.Equal(lines.Select(l => l.Split(',')[2]), atHalf.PredictedLabels!);
        // Probabilities are keyed by class label, and the two values for each row sum to one.
        Assert.All(atHalf.Probabilities!, p => Assert.Equal(1.0, p["yes"] + p["no"], 9));
        Assert.True(atHalf.ClassificationMetrics!.AucRoc > 0.99);
        // Every row is a true positive or a true negative, matching the label check above.
        Assert.Equal(lines.Length, atHalf.ClassificationMetrics.ConfusionMatrix.TruePositives + atHalf.ClassificationMetrics.ConfusionMatrix.TrueNegatives);
        // A threshold near 1 turns most positive predictions negative.
        Assert.True(strict.ClassificationMetrics!.ConfusionMatrix.FalseNegatives > 0);
    }

    [Fact]
    public async Task MultiClassClassificationPredictsEachClass()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        // The species depends only on x1, cut into thirds, so the three classes are cleanly
        // separable.
        var dataset = workspace.Write("species.csv", Rows("x1,x2,species", 300, (_, a, b, _) =>
            Format(a, b) + "," + (a < 0.33 ? "setosa" : a < 0.66 ? "versicolor" : "virginica")));

        var trained = await Train(tools, "classification", new { datasetPath = dataset, targetColumn = "species", multiClass = true });
        Assert.Equal("MultiClassClassification", trained.TaskType);
        Assert.Equal(3, trained.ClassLabels.Count);
        Assert.True(trained.Metrics["macro_f1"] > 0.9);

        var predicted = await Predict<PredictResponse>(tools, "predict", new { modelId = trained.ModelId, inputPath = dataset });
        // Every class is predicted at least once; both sides are sorted, so the order of first
        // appearance does not matter.
        Assert.Equal(trained.ClassLabels.Order(), predicted.PredictedLabels!.Distinct().Order());
        Assert.Equal(3, predicted.Probabilities![0].Count);
        Assert.Contains("for 3 classes", predicted.Summary);
    }

    [Fact]
    public async Task RankingWithTextQueryIdsTrainsOneGroupPerQuery()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var row = 0;
        // row++ / 10 gives ten consecutive rows to each of q0 to q19, so 200 rows form 20 groups;
        // relevance is the integer part of 4a.
        var dataset = workspace.Write("ranking.csv", Rows("query,f1,f2,relevance", 200, (_, a, b, _) =>
            $"q{row++ / 10}," + Format(a, b) + "," + (int)(a * 4)));

        var trained = await Train(tools, "ranking", new { datasetPath = dataset, targetColumn = "relevance", groupColumn = "query" });
        Assert.Equal("Ranking", trained.TaskType);
        Assert.True(trained.Metrics["spearman"] > 0.8);

        var predicted = await Predict<PredictResponse>(tools, "predict", new { modelId = trained.ModelId, inputPath = dataset });
        // No groupColumn is passed to predict, yet the summary finds the 20 groups again, so the
        // group column is taken from the stored model.
        Assert.StartsWith("Generated 200 ranking scores across 20 groups.", predicted.Summary);
    }

    [Theory]
    [InlineData("step")]
    [InlineData("date")]
    public async Task TimeSeriesOrdersByANumberOrADateColumn(string timeKind)
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var day = 0;
        var dataset = workspace.Write("series.csv", Rows("time,lag,value", 120, (_, a, _, _) =>
        {
            // day counts rows from zero; in the date case it becomes consecutive ISO dates from
            // the start day, otherwise the plain integer.
            var time = timeKind == "date" ? new DateTime(2024, 1, 1).AddDays(day).ToString("yyyy-MM-dd") : day.ToString();
            // lag is 10 + 0.5·day + a and value is 10 + 0.5·(day + 1), so value = lag + 0.5 − a;
            // for day 0 that is lag 10 + a and value 10.5. ++day moves the counter on for the next
            // row.
            return $"{time}," + Format(10 + day * 0.5 + a, 10 + ++day * 0.5);
        }));

        var trained = await Train(tools, "time_series", new { datasetPath = dataset, targetColumn = "value", timeColumn = "time" });
        Assert.Equal("TimeSeries", trained.TaskType);
        // Only lag becomes a feature: the time column stays out of the automatic features even in
        // the numeric case.
        Assert.Equal(["lag"], trained.FeatureColumns);
        Assert.True(trained.Metrics["mape"] < 0.1);

        var predicted = await Predict<PredictResponse>(tools, "predict", new { modelId = trained.ModelId, inputPath = dataset });
        Assert.StartsWith("Generated 120 forecasts ordered by the configured time column.", predicted.Summary);
    }

    [Fact]
    public async Task TrainingOptionsReachTheEngine()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        // No header, ';' as delimiter, a feature far from zero so that the scaling matters, and a
        // last column of noise that the feature list leaves out.
        var dataset = workspace.Write("plain.txt", Rows("", 150, (_, a, b, c) =>
            Format(1000 + a * 100, (int)(c * 3), 3 * a, b).Replace(',', ';')).Skip(1));
        // column_1 is 1000 + 100a, column_2 a small integer from c, column_3 = 3a the target,
        // column_4 the noise; column_2 is declared categorical.
        var options = new
        {
            datasetPath = dataset,
            targetColumn = "column_3",
            featureColumns = new[] { "column_1", "column_2" },
            categoricalFeatures = new[] { "column_2" },
            normalizeFeatures = true,
            delimiter = ';',
            hasHeader = false,
            parameters = new Dictionary<string, string> { ["num_iterations"] = "30", ["learning_rate"] = "0.3" },
        };

        var trained = await Train(tools, "regression", options);
        Assert.Equal(["column_1", "column_2"], trained.FeatureColumns);

        var predicted = await Predict<PredictResponse>(tools, "predict",
            new { modelId = trained.ModelId, inputPath = dataset, delimiter = ';', hasHeader = false, targetColumn = "column_3" });
        // The training scaling is reused: scored on its own training file, the model fits as it did in training.
        Assert.Equal(trained.Metrics["rmse"], predicted.RegressionMetrics!.Rmse, 9);
        // The prediction summary repeats the training settings: 30 iterations, learning rate 0.3,
        // and the categorical feature as index 1, column_2's zero-based place among the features.
        Assert.Contains("iterations=30", predicted.Summary);
        Assert.Contains("learning_rate=0.3", predicted.Summary);
        Assert.Contains("categorical_feature=1", predicted.Summary);

        // With ';' as delimiter, a comma as the decimal mark is refused, not read as "1,5" = 15.
        var commaDecimal = workspace.Write("comma.txt", ["a;y", "1,5;2", "2,5;3"]);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Train(tools, "regression", new { datasetPath = commaDecimal, targetColumn = "y", featureColumns = new[] { "a" }, delimiter = ';' }));
        // For a delimited file the message names the feature and the raw text but no row, unlike
        // the Parquet reader's message below.
        Assert.Equal("Unable to parse feature 'a' value '1,5' as a number.", error.Message);
    }

    [Fact]
    public async Task ParquetFilesTrainAndPredict()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var path = Path.Combine(workspace.Root, "data.parquet");
        // The schema holds a numeric feature, a text column and a target y = 5a.
        var schema = new ParquetSchema(new DataField<double>("a"), new DataField<string>("city"), new DataField<double>("y"));
        var rows = Rows("", 100, (_, a, _, _) => Format(a)).Skip(1)
            .Select((a, i) => (IDictionary<string, object?>)new Dictionary<string, object?>
            {
                ["a"] = double.Parse(a, CultureInfo.InvariantCulture), ["city"] = $"c{i % 3}", ["y"] = 5 * double.Parse(a, CultureInfo.InvariantCulture),
            })
            .ToList();
        await using (var stream = File.Create(path))
        {
            await ParquetSerializer.SerializeUntypedAsync(rows, schema, stream);
        }

        var trained = await Train(tools, "regression", new { datasetPath = path, targetColumn = "y" });
        // city is text, so it stays out of the automatic features and only a is kept.
        Assert.Equal(["a"], trained.FeatureColumns);

        var predicted = await Predict<PredictResponse>(tools, "predict", new { modelId = trained.ModelId, inputPath = path, targetColumn = "y" });
        Assert.Equal(100, predicted.Predictions.Count);
        Assert.True(predicted.RegressionMetrics!.R2 > 0.9);

        // A text cell with a comma as the decimal mark is refused, as in a delimited file, not read as "1,5" = 15.
        var commaPath = Path.Combine(workspace.Root, "comma.parquet");
        await using (var stream = File.Create(commaPath))
        {
            // Here the feature is stored as Parquet text, so the reader has to parse it and
            // applies the same number rule as for delimited files.
            IDictionary<string, object?> row = new Dictionary<string, object?> { ["a"] = "1,5", ["y"] = 2.0 };
            await ParquetSerializer.SerializeUntypedAsync([row], new ParquetSchema(new DataField<string>("a"), new DataField<double>("y")), stream);
        }

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Train(tools, "regression", new { datasetPath = commaPath, targetColumn = "y", featureColumns = new[] { "a" } }));
        // Parquet errors add the row number, counted from 1.
        Assert.Equal("Unable to parse feature 'a' value '1,5' as a number in Parquet row 1.", error.Message);
    }

    [Fact]
    public async Task FeatureImportanceReportsGainSplitAndBothAndWritesCsv()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var trained = await Train(tools, "regression", new { datasetPath = workspace.Regression(), targetColumn = "y" });

        var gain = await Predict<FeatureImportanceResponse>(tools, "feature_importance", new { modelId = trained.ModelId });
        // Without importanceType only gain is reported: a ranks first and Split stays null for
        // every entry.
        Assert.Equal("a", gain.Importance[0].Feature);
        Assert.All(gain.Importance, entry => Assert.Null(entry.Split));

        var split = await Predict<FeatureImportanceResponse>(tools, "feature_importance", new { modelId = trained.ModelId, importanceType = "split" });
        Assert.All(split.Importance, entry => Assert.True(entry.Split > 0));
        // Split importance comes sorted by split count, highest first.
        Assert.True(split.Importance.SequenceEqual(split.Importance.OrderByDescending(entry => entry.Split)));

        var output = Path.Combine(workspace.Root, "importance.csv");
        // The 'importance' action answers like feature_importance; 'both' fills Gain and Split and
        // writes them to outputPath as CSV.
        var both = await Predict<FeatureImportanceResponse>(tools, "importance", new { modelId = trained.ModelId, importanceType = "both", outputPath = output });
        Assert.Equal(output, both.OutputFile);
        var lines = File.ReadAllLines(output);
        Assert.Equal("Feature,Gain,Split", lines[0]);
        // The first data row holds a with the same gain and split values the response returned.
        Assert.Equal($"a,{both.Importance[0].Gain},{both.Importance[0].Split}", lines[1]);
    }

    [Fact]
    public async Task RandomSeedSettingMakesBaggedTrainingRepeatable()
    {
        using var workspace = new Workspace();
        var dataset = workspace.Regression();
        // Bagging half the rows on every iteration adds randomness, so the predictions depend on
        // the seed.
        var bagged = new
        {
            datasetPath = dataset,
            targetColumn = "y",
            parameters = new Dictionary<string, string> { ["bagging_fraction"] = "0.5", ["bagging_freq"] = "1", ["num_iterations"] = "20" },
        };

        async Task<IReadOnlyList<double>> TrainAndPredict(int seed)
        {
            // Each run gets its own tool set built with the given seed.
            var tools = workspace.Tools(seed);
            var trained = await Train(tools, "regression", bagged);
            return (await Predict<PredictResponse>(tools, "predict", new { modelId = trained.ModelId, inputPath = dataset })).Predictions;
        }

        var first = await TrainAndPredict(1);
        Assert.Equal(first, await TrainAndPredict(1));
        // Another seed samples other rows and must change at least one prediction.
        Assert.NotEqual(first, await TrainAndPredict(2));
    }

    [Fact]
    public async Task MistakesComeBackWithTheCodesOwnMessages()
    {
        using var workspace = new Workspace();
        var tools = workspace.Tools();
        var regression = workspace.Regression();
        // Three distinct labels, one more than binary classification allows.
        var threeLabels = workspace.Write("three.csv", ["x,label", "1,a", "2,b", "3,c"]);

        // Fails asserts the exception type and returns its message for an exact or a prefix
        // comparison.
        async Task<string> Fails<TException>(Func<Task> call) where TException : Exception =>
            (await Assert.ThrowsAsync<TException>(call)).Message;

        // The tools are called directly, so each exception arrives as thrown, with the message the
        // server's call filter would pass on.
        Assert.StartsWith("Unknown predict action: 'explain'.", await Fails<ArgumentException>(() => tools.Predict("explain", "{}", default)));
        Assert.Equal("paramsJson is required", await Fails<ArgumentException>(() => tools.Predict("predict", null, default)));
        Assert.StartsWith("Ranking training requires 'groupColumn'",
            await Fails<ArgumentException>(() => Train(tools, "ranking", new { datasetPath = regression, targetColumn = "y" })));
        Assert.StartsWith("Time series training requires 'timeColumn'",
            await Fails<ArgumentException>(() => Train(tools, "time_series", new { datasetPath = regression, targetColumn = "y" })));
        Assert.Equal("Binary classification requires exactly two distinct labels, but 3 were found.",
            await Fails<InvalidOperationException>(() => Train(tools, "classification", new { datasetPath = threeLabels, targetColumn = "label" })));
        Assert.Equal("Target column 'price' was not found in the dataset.",
            await Fails<InvalidOperationException>(() => Train(tools, "regression", new { datasetPath = regression, targetColumn = "price" })));
        Assert.Equal("Feature column 'd' was not found in the dataset.",
            await Fails<InvalidOperationException>(() => Train(tools, "regression", new { datasetPath = regression, targetColumn = "y", featureColumns = new[] { "d" } })));
        // An unknown model at prediction gives the same wording as the registry's delete message.
        Assert.Equal("Model 'missing' was not found.",
            await Fails<KeyNotFoundException>(() => Predict<object>(tools, "predict", new { modelId = "missing", inputPath = regression })));
        var absent = Path.Combine(workspace.Root, "absent.csv");
        // The missing dataset is reported with its full path.
        Assert.Equal($"Training dataset not found at '{absent}'.",
            await Fails<FileNotFoundException>(() => Train(tools, "regression", new { datasetPath = absent, targetColumn = "y" })));
    }
}
