/*
 * Computes evaluation metrics from parallel lists in which targets[i] is paired with
 * predictions[i] by index, for regression, rank correlation, binary and multi-class tasks. It also
 * provides the score helpers Sigmoid, Softmax and ArgMax. ComputeBinaryClassificationMetrics is
 * the only method that checks that the two lists have equal, non-zero length, so callers of the
 * others must ensure it. That method counts the classes and then drives the private helpers:
 * AUC-ROC, AUC-PR, the F1 threshold search, the confusion matrix and log loss. Every binary path
 * treats a target above 0.5 as positive. All members are static and keep no shared state.
 */
namespace LightGbmMcpServer.Infrastructure;

internal static class LightGbmMetrics
{
    /// <summary>
    /// Returns rmse, mae and r2. The first pass sums the errors and the targets, and the second
    /// pass needs the mean to sum squares around it. For targets {1,3} and predictions {2,2}: SSE
    /// is 2, mean is 2 and TSS is 2, so rmse is 1, mae is 1 and r2 is 0. Empty lists give NaN for
    /// rmse and mae.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ComputeRegression(IReadOnlyList<double> targets, IReadOnlyList<double> predictions)
    {
        var n = targets.Count;
        var sumSquaredError = 0.0;
        var sumAbsoluteError = 0.0;
        var sumActual = 0.0;
        var sumActualSquared = 0.0;

        for (var i = 0; i < n; i++)
        {
            var error = targets[i] - predictions[i];
            sumSquaredError += error * error;
            sumAbsoluteError += Math.Abs(error);
            sumActual += targets[i];
            sumActualSquared += targets[i] * targets[i];
        }

        var mean = sumActual / n;
        var totalSumOfSquares = 0.0;
        for (var i = 0; i < n; i++)
        {
            var diff = targets[i] - mean;
            totalSumOfSquares += diff * diff;
        }

        var rmse = Math.Sqrt(sumSquaredError / n);
        var mae = sumAbsoluteError / n;
        // Constant targets leave TSS at 0, and r2 is then reported as 0 rather than divided by
        // zero.
        var r2 = totalSumOfSquares.Equals(0d) ? 0d : 1.0 - (sumSquaredError / totalSumOfSquares);

        return new Dictionary<string, double>
        {
            ["rmse"] = rmse,
            ["mae"] = mae,
            ["r2"] = r2
        };
    }

    /// <summary>
    /// Pearson correlation of the ranks from RankValues, where tied values share an averaged rank.
    /// Targets {1,2,3} with predictions {10,30,20} rank as {1,2,3} and {1,3,2}, giving sumAB 1,
    /// sumAA 2, sumBB 2 and a result of 0.5. Empty lists make Average throw.
    /// </summary>
    public static double ComputeSpearman(IReadOnlyList<double> targets, IReadOnlyList<double> predictions)
    {
        var n = targets.Count;
        var ranksActual = RankValues(targets);
        var ranksPred = RankValues(predictions);

        var sumAB = 0.0;
        var sumAA = 0.0;
        var sumBB = 0.0;
        var meanA = ranksActual.Average();
        var meanB = ranksPred.Average();

        for (var i = 0; i < n; i++)
        {
            var da = ranksActual[i] - meanA;
            var db = ranksPred[i] - meanB;
            sumAB += da * db;
            sumAA += da * da;
            sumBB += db * db;
        }

        var denom = Math.Sqrt(sumAA * sumBB);
        // If either list has all-equal values, every rank deviation is 0, and the result is 0
        // instead of NaN.
        return denom.Equals(0d) ? 0d : sumAB / denom;
    }

    public static double ComputeMape(IReadOnlyList<double> targets, IReadOnlyList<double> predictions)
    {
        var sum = 0.0;
        var count = targets.Count;
        var counted = 0;
        for (var i = 0; i < count; i++)
        {
            // Targets closer to zero than double.Epsilon are skipped to avoid dividing by zero,
            // and the sum is divided by the rows counted: targets {0, 2} with predictions {1, 1}
            // give 0.5 / 1 = 0.5.
            if (Math.Abs(targets[i]) < double.Epsilon)
            {
                continue;
            }

            sum += Math.Abs((targets[i] - predictions[i]) / targets[i]);
            counted++;
        }

        // The result is a fraction, not scaled by 100, and it is 0 when the list is empty or every
        // target was skipped.
        return counted == 0 ? 0d : sum / counted;
    }

    /// <summary>
    /// Computes binary classification metrics at a fixed 0.5 threshold: accuracy, precision, recall, F1 and log loss.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ComputeBinary(IReadOnlyList<double> targets, IReadOnlyList<double> probabilities)
    {
        var tp = 0;
        var fp = 0;
        var tn = 0;
        var fn = 0;
        var logLoss = 0.0;

        for (var i = 0; i < targets.Count; i++)
        {
            var actual = targets[i] > 0.5 ? 1 : 0;
            // Clamping keeps Math.Log away from 0 and 1. This epsilon is 1e-12, while
            // ComputeLogLoss uses 1e-15, so the two log losses can differ for extreme
            // probabilities.
            var prob = Math.Clamp(probabilities[i], 1e-12, 1 - 1e-12);
            var predicted = prob >= 0.5 ? 1 : 0;

            logLoss += actual == 1
                ? -Math.Log(prob)
                : -Math.Log(1 - prob);

            // The four branches put each row in exactly one cell. Example: tp 2, fp 1, fn 1 gives
            // precision 2/3, recall 2/3 and F1 2/3.
            if (actual == 1 && predicted == 1) { tp++; }
            else if (actual == 1) { fn++; }
            else if (predicted == 1) { fp++; }
            else { tn++; }
        }

        // There is no length guard, so empty lists make accuracy and log loss 0/0, which is NaN.
        var total = targets.Count;
        var accuracy = (double)(tp + tn) / total;
        var precision = (tp + fp) == 0 ? 0d : (double)tp / (tp + fp);
        var recall = (tp + fn) == 0 ? 0d : (double)tp / (tp + fn);
        var f1 = (precision + recall) == 0 ? 0d : 2 * precision * recall / (precision + recall);

        return new Dictionary<string, double>
        {
            ["accuracy"] = accuracy,
            ["precision"] = precision,
            ["recall"] = recall,
            ["f1_score"] = f1,
            ["log_loss"] = logLoss / total
        };
    }

    /// <summary>
    /// Computes binary classification metrics. Includes AUC-ROC, AUC-PR, optimal threshold,
    /// and detailed metrics at the given threshold.
    /// </summary>
    public static BinaryClassificationMetricsResult ComputeBinaryClassificationMetrics(
        IReadOnlyList<double> targets,
        IReadOnlyList<double> probabilities,
        double threshold = 0.5)
    {
        // This check is the precondition that the single-class branch and the AUC helpers rely on
        // to avoid dividing by zero.
        if (targets.Count != probabilities.Count || targets.Count == 0)
        {
            throw new ArgumentException("Targets and probabilities must have the same non-zero length.");
        }

        var totalPositives = targets.Count(t => t > 0.5);
        var totalNegatives = targets.Count - totalPositives;

        if (totalPositives == 0 || totalNegatives == 0)
        {
            // Cannot compute AUC without both classes; return minimal metrics
            var (tp0, fp0, tn0, fn0) = ComputeConfusionMatrix(targets, probabilities, threshold);
            var accuracy0 = (double)(tp0 + tn0) / targets.Count;
            var precision0 = (tp0 + fp0) == 0 ? 0d : (double)tp0 / (tp0 + fp0);
            var recall0 = (tp0 + fn0) == 0 ? 0d : (double)tp0 / (tp0 + fn0);
            var f1_0 = (precision0 + recall0) == 0 ? 0d : 2 * precision0 * recall0 / (precision0 + recall0);
            var logLoss0 = ComputeLogLoss(targets, probabilities);

            // In the places where the main path passes the two AUC values, this branch passes 1 or
            // 0 depending on whether every row is positive, and tp0 divided by the row count. It
            // returns the given threshold in place of a searched one.
            return new BinaryClassificationMetricsResult(
                totalPositives == 0 ? 0d : 1.0,
                totalPositives == 0 ? 0d : (double)tp0 / targets.Count,
                accuracy0,
                precision0,
                recall0,
                f1_0,
                logLoss0,
                threshold,
                tp0,
                fp0,
                tn0,
                fn0);
        }

        // Both classes are present here, so totalPositives and totalNegatives are non-zero for the
        // rate divisions. The caller's threshold drives only the confusion matrix and the metrics
        // derived from it.
        var aucRoc = ComputeAucRoc(targets, probabilities, totalPositives, totalNegatives);
        var aucPr = ComputeAucPr(targets, probabilities, totalPositives);
        var optimalThreshold = FindOptimalThreshold(targets, probabilities);
        var cm = ComputeConfusionMatrix(targets, probabilities, threshold);
        var acc = (double)(cm.TruePositives + cm.TrueNegatives) / targets.Count;
        var prec = (cm.TruePositives + cm.FalsePositives) == 0
            ? 0d
            : (double)cm.TruePositives / (cm.TruePositives + cm.FalsePositives);
        var rec = (cm.TruePositives + cm.FalseNegatives) == 0
            ? 0d
            : (double)cm.TruePositives / (cm.TruePositives + cm.FalseNegatives);
        var f1 = (prec + rec) == 0 ? 0d : 2 * prec * rec / (prec + rec);
        var logLoss = ComputeLogLoss(targets, probabilities);

        return new BinaryClassificationMetricsResult(
            aucRoc,
            aucPr,
            acc,
            prec,
            rec,
            f1,
            logLoss,
            optimalThreshold,
            cm.TruePositives,
            cm.FalsePositives,
            cm.TrueNegatives,
            cm.FalseNegatives);
    }

    /// <summary>
    /// Computes Area Under ROC Curve using the trapezoidal rule over sorted predictions.
    /// </summary>
    private static double ComputeAucRoc(
        IReadOnlyList<double> targets,
        IReadOnlyList<double> probabilities,
        int totalPositives,
        int totalNegatives)
    {
        // Sorting by descending score walks the curve from the strictest cut-off to the loosest.
        // Rows with tied scores form one step, so constant scores give 0.5 whatever their order.
        var predictions = probabilities.Select((score, index) => (Score: score, Actual: targets[index] > 0.5 ? 1 : 0))
            .OrderByDescending(x => x.Score)
            .ToList();

        double auc = 0.0;
        var currentTP = 0;
        var currentFP = 0;
        var prevTPR = 0.0;
        var prevFPR = 0.0;

        for (var i = 0; i < predictions.Count; i++)
        {
            var pred = predictions[i];
            if (pred.Actual == 1)
            {
                currentTP++;
            }
            else
            {
                currentFP++;
            }

            // Tied scores are accumulated before a curve point is emitted.
            if (i + 1 < predictions.Count && predictions[i + 1].Score.Equals(pred.Score))
            {
                continue;
            }

            // Example with scores 0.9 positive, 0.8 negative and 0.7 positive (P=2, N=1): the
            // points are (0,0.5), (1,0.5) and (1,1). The areas are 0, 0.5 and 0, so the AUC is
            // 0.5.
            var tpr = (double)currentTP / totalPositives;
            var fpr = (double)currentFP / totalNegatives;

            // Trapezoidal rule
            auc += (fpr - prevFPR) * (tpr + prevTPR) / 2.0;
            prevTPR = tpr;
            prevFPR = fpr;
        }

        return auc;
    }

    /// <summary>
    /// Computes Area Under Precision-Recall Curve using trapezoidal rule.
    /// </summary>
    private static double ComputeAucPr(
        IReadOnlyList<double> targets,
        IReadOnlyList<double> probabilities,
        int totalPositives)
    {
        // The rows are sorted the same way as in ComputeAucRoc, with ties grouped into one curve
        // point.
        var predictions = probabilities.Select((score, index) => (Score: score, Actual: targets[index] > 0.5 ? 1 : 0))
            .OrderByDescending(x => x.Score)
            .ToList();

        double auc = 0.0;
        var currentTP = 0;
        var currentFP = 0;
        var prevRecall = 0.0;
        // The curve starts at recall 0 and precision 1, so the first segment is a trapezoid down
        // from precision 1.
        var prevPrecision = 1.0;

        for (var i = 0; i < predictions.Count; i++)
        {
            var pred = predictions[i];
            if (pred.Actual == 1)
            {
                currentTP++;
            }
            else
            {
                currentFP++;
            }

            if (i + 1 < predictions.Count && predictions[i + 1].Score.Equals(pred.Score))
            {
                continue;
            }

            var recall = (double)currentTP / totalPositives;
            // At least one row has been counted by this point, so the denominator is never 0.
            // Example with scores 0.9 positive, 0.8 negative and 0.7 positive: the points are
            // (0.5,1), (0.5,0.5) and (1,2/3). The area is 0.5 + 0 + 0.5×(2/3+0.5)/2, which is
            // about 0.79.
            var precision = (double)currentTP / (currentTP + currentFP);

            // Trapezoidal rule on precision-recall curve
            auc += (recall - prevRecall) * (precision + prevPrecision) / 2.0;
            prevRecall = recall;
            prevPrecision = precision;
        }

        return auc;
    }

    /// <summary>
    /// Finds the optimal classification threshold by maximizing F1-score across all possible thresholds.
    /// </summary>
    private static double FindOptimalThreshold(
        IReadOnlyList<double> targets,
        IReadOnlyList<double> probabilities)
    {
        var optimalThreshold = 0.5;
        // maxF1 starts below any possible F1, so candidate 0.01 is always taken first and the
        // initial 0.5 is never returned. The strict > keeps the lowest threshold among equal F1
        // scores.
        var maxF1 = -1.0;

        // Test 99 candidate thresholds from 0.01 to 0.99
        for (var i = 1; i <= 99; i++)
        {
            var threshold = i / 100.0;
            // Each candidate rescans all rows, so the search costs 99 full passes.
            var cm = ComputeConfusionMatrix(targets, probabilities, threshold);
            var precision = (cm.TruePositives + cm.FalsePositives) == 0
                ? 0d
                : (double)cm.TruePositives / (cm.TruePositives + cm.FalsePositives);
            var recall = (cm.TruePositives + cm.FalseNegatives) == 0
                ? 0d
                : (double)cm.TruePositives / (cm.TruePositives + cm.FalseNegatives);
            var f1 = (precision + recall) == 0 ? 0d : 2 * precision * recall / (precision + recall);

            if (f1 > maxF1)
            {
                maxF1 = f1;
                optimalThreshold = threshold;
            }
        }

        return optimalThreshold;
    }

    /// <summary>
    /// Computes TP, FP, TN, FN confusion matrix at the given threshold.
    /// </summary>
    private static (int TruePositives, int FalsePositives, int TrueNegatives, int FalseNegatives)
        ComputeConfusionMatrix(
            IReadOnlyList<double> targets,
            IReadOnlyList<double> probabilities,
            double threshold)
    {
        var tp = 0;
        var fp = 0;
        var tn = 0;
        var fn = 0;

        for (var i = 0; i < targets.Count; i++)
        {
            var actual = targets[i] > 0.5 ? 1 : 0;
            // The comparison uses >=, so a probability equal to the threshold counts as a
            // predicted positive: 0.5 at threshold 0.5 is predicted 1.
            var predicted = probabilities[i] >= threshold ? 1 : 0;

            if (actual == 1 && predicted == 1) { tp++; }
            else if (actual == 0 && predicted == 1) { fp++; }
            else if (actual == 0 && predicted == 0) { tn++; }
            else { fn++; }
        }

        return (tp, fp, tn, fn);
    }

    /// <summary>
    /// Computes log loss (binary cross-entropy) with clamping to prevent infinite values.
    /// </summary>
    private static double ComputeLogLoss(
        IReadOnlyList<double> targets,
        IReadOnlyList<double> probabilities)
    {
        const double epsilon = 1e-15;
        var logLoss = 0.0;

        for (var i = 0; i < targets.Count; i++)
        {
            var actual = targets[i] > 0.5 ? 1 : 0;
            // Clamping bounds each row's contribution. A probability of 0 on a positive row
            // becomes 1e-15 and adds about 34.5 instead of infinity.
            var prob = Math.Clamp(probabilities[i], epsilon, 1 - epsilon);

            logLoss += actual == 1
                ? -Math.Log(prob)
                : -Math.Log(1 - prob);
        }

        return logLoss / targets.Count;
    }

    /// <summary>
    /// Determines whether target values form a binary classification (two distinct values: 0 and 1).
    /// </summary>
    public static bool IsBinaryClassificationTarget(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return false;
        }

        // Distinct uses exact equality, so {0, 0.0001, 1} has three values and is rejected. {0, 1,
        // 1} passes, and {0, 0.0005} fails because neither value lies within 0.001 of 1.
        var distinctValues = values.Distinct().ToList();

        if (distinctValues.Count != 2)
        {
            return false;
        }

        var hasZero = distinctValues.Any(v => Math.Abs(v) < 0.001);
        var hasOne = distinctValues.Any(v => Math.Abs(v - 1.0) < 0.001);

        return hasZero && hasOne;
    }

    /// <summary>
    /// Computes multi-class classification metrics: accuracy, macro F1, and log loss.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ComputeMulticlass(IReadOnlyList<double> targets, IReadOnlyList<double[]> probabilities)
    {
        if (probabilities.Count == 0)
        {
            return new Dictionary<string, double>
            {
                ["accuracy"] = 0d,
                ["macro_f1"] = 0d,
                ["log_loss"] = 0d
            };
        }

        // The class count comes from the first row's width. Every row must have that length, and
        // every rounded target must lie in [0, classCount), or the array indexing throws.
        var classCount = probabilities[0].Length;
        var confusion = new int[classCount, classCount];
        var logLoss = 0.0;

        for (var i = 0; i < targets.Count; i++)
        {
            // Math.Round defaults to rounding half to even, so 1.5 becomes 2 and 2.5 also becomes
            // 2.
            var actualClass = (int)Math.Round(targets[i]);
            var probabilitiesForRow = probabilities[i];
            var predictedClass = ArgMax(probabilitiesForRow);

            // Rows of the matrix are actual classes and columns are predicted classes. ArgMax
            // sends ties to the lowest class index.
            confusion[actualClass, predictedClass]++;

            var probabilityForTrueClass = Math.Clamp(probabilitiesForRow[actualClass], 1e-12, 1 - 1e-12);
            logLoss += -Math.Log(probabilityForTrueClass);
        }

        var total = targets.Count;
        var correct = 0;
        for (var c = 0; c < classCount; c++)
        {
            correct += confusion[c, c];
        }

        // This guard covers an empty target list paired with non-empty probabilities.
        var accuracy = total == 0 ? 0d : (double)correct / total;
        var macroF1 = ComputeMacroF1(confusion, classCount);

        return new Dictionary<string, double>
        {
            ["accuracy"] = accuracy,
            ["macro_f1"] = macroF1,
            ["log_loss"] = total == 0 ? 0d : logLoss / total
        };
    }

    /// <summary>
    /// Computes macro-averaged F1 score across all classes.
    /// </summary>
    private static double ComputeMacroF1(int[,] confusion, int classCount)
    {
        // Each class weighs the same, and a class with no rows and no predictions adds F1 0. For
        // [[2,1],[0,1]], class 0 has F1 0.8 and class 1 has 2/3, so the macro F1 is about 0.733.
        var sumF1 = 0.0;

        for (var c = 0; c < classCount; c++)
        {
            var tp = confusion[c, c];
            var fp = 0;
            var fn = 0;

            for (var j = 0; j < classCount; j++)
            {
                if (j == c)
                {
                    continue;
                }

                // The off-diagonal column c holds rows wrongly predicted as c, and the
                // off-diagonal row c holds rows of class c predicted as something else.
                fp += confusion[j, c];
                fn += confusion[c, j];
            }

            var precision = (tp + fp) == 0 ? 0d : (double)tp / (tp + fp);
            var recall = (tp + fn) == 0 ? 0d : (double)tp / (tp + fn);
            var f1 = (precision + recall) == 0 ? 0d : 2 * precision * recall / (precision + recall);
            sumF1 += f1;
        }

        return classCount == 0 ? 0d : sumF1 / classCount;
    }

    /// <summary>
    /// Ranks values in ascending order, handling ties by averaging ranks.
    /// </summary>
    public static double[] RankValues(IReadOnlyList<double> values)
    {
        var pairs = values.Select((value, index) => (value, index)).ToArray();
        // Each value keeps its original index so ranks can be written back in input order. Tied
        // values receive the same rank, so their order after the sort does not matter.
        Array.Sort(pairs, (a, b) => a.value.CompareTo(b.value));
        var ranks = new double[values.Count];

        var i = 0;
        while (i < pairs.Length)
        {
            var j = i;
            while (j < pairs.Length && pairs[j].value.Equals(pairs[i].value))
            {
                j++;
            }

            // This is the mean of the 1-based positions i+1 through j. For {10,20,20,30}, the two
            // 20s span i=1 to j=3 and both get 2.5.
            var averageRank = ((i + j - 1) / 2.0) + 1.0;
            for (var k = i; k < j; k++)
            {
                ranks[pairs[k].index] = averageRank;
            }

            i = j;
        }

        return ranks;
    }

    /// <summary>
    /// Maps any real score into (0,1). A score of 0 gives 0.5.
    /// </summary>
    public static double Sigmoid(double value) => 1.0 / (1.0 + Math.Exp(-value));

    public static double[] Softmax(IReadOnlyList<double> scores)
    {
        // Subtracting the maximum keeps every exponent at or below 0, so Math.Exp cannot overflow,
        // and the ratios are unchanged. {1,2} gives about {0.269, 0.731}. An empty list makes Max
        // throw.
        var max = scores.Max();
        var exps = scores.Select(score => Math.Exp(score - max)).ToArray();
        var sum = exps.Sum();
        return exps.Select(exp => exp / sum).ToArray();
    }

    public static int ArgMax(IReadOnlyList<double> values)
    {
        // The strict > returns the first index among ties. An empty list, or one where no value
        // exceeds negative infinity, returns 0.
        var bestIndex = 0;
        var bestValue = double.NegativeInfinity;
        for (var i = 0; i < values.Count; i++)
        {
            if (values[i] > bestValue)
            {
                bestValue = values[i];
                bestIndex = i;
            }
        }

        return bestIndex;
    }
}
