using LightGbmMcpServer.Infrastructure;

namespace LightGbmMcpServer.Tests;

public class MetricsTests
{
    [Fact]
    public void BinaryMetricsGiveAreasThresholdAndConfusionCounts()
    {
        double[] targets = [0, 0, 1, 1];
        double[] probabilities = [0.1, 0.4, 0.35, 0.8];

        var result = LightGbmMetrics.ComputeBinaryClassificationMetrics(targets, probabilities, threshold: 0.5);

        // One of the four positive-negative pairs is ordered wrongly (0.4 above 0.35).
        Assert.Equal(0.75, result.AucRoc, 9);
        // Steps: recall 0.5 at precision 1, then (0.4) precision 0.5, then recall 1 at precision 2/3.
        Assert.Equal(0.5 * (1 + 1) / 2 + 0.5 * (0.5 + 2.0 / 3) / 2, result.AucPr, 9);
        // F1 is highest (0.8) from 0.11 up to 0.35: the lowest threshold that reaches it wins.
        Assert.Equal(0.11, result.OptimalThreshold, 9);
        Assert.Equal((1, 0, 2, 1), (result.TruePositives, result.FalsePositives, result.TrueNegatives, result.FalseNegatives));
        Assert.Equal(0.75, result.Accuracy, 9);

        // Tied scores form one step whatever the rows' order: constant scores give an AUC of 0.5.
        var tied = LightGbmMetrics.ComputeBinaryClassificationMetrics([0, 1, 0, 1], [0.5, 0.5, 0.5, 0.5], threshold: 0.5);
        Assert.Equal(0.5, tied.AucRoc, 9);
        Assert.Equal((1 + 0.5) / 2, tied.AucPr, 9);
    }

    [Fact]
    public void MapeSkipsZeroTargetsAndAveragesTheRest()
    {
        Assert.Equal(0.5, LightGbmMetrics.ComputeMape([0, 2], [1, 1]), 9);
        Assert.Equal(0.0, LightGbmMetrics.ComputeMape([0], [1]), 9);
    }

    [Fact]
    public void SpearmanAveragesTiedRanks()
    {
        Assert.Equal([1.0, 2.5, 2.5, 4.0], LightGbmMetrics.RankValues([1, 5, 5, 9]));
        Assert.Equal(1.0, LightGbmMetrics.ComputeSpearman([1, 2, 3], [10, 20, 30]), 9);
        // Ranks (1, 2.5, 2.5, 4) against (1, 2, 3, 4).
        Assert.Equal(4.5 / Math.Sqrt(4.5 * 5), LightGbmMetrics.ComputeSpearman([1, 5, 5, 9], [1, 2, 3, 4]), 9);
    }

    [Fact]
    public void MulticlassMacroF1WeighsEveryClassEqually()
    {
        double[] targets = [0, 0, 1, 2];
        double[][] probabilities = [[0.8, 0.1, 0.1], [0.2, 0.7, 0.1], [0.1, 0.8, 0.1], [0.1, 0.1, 0.8]];

        var metrics = LightGbmMetrics.ComputeMulticlass(targets, probabilities);

        // Class F1s: 2/3 (precision 1, recall 0.5), 2/3 (precision 0.5, recall 1), 1.
        Assert.Equal((2.0 / 3 + 2.0 / 3 + 1) / 3, metrics["macro_f1"], 9);
        Assert.Equal(0.75, metrics["accuracy"], 9);
    }
}
