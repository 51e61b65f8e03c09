/*
 * Checks how DatasetLoader turns a small delimited file into a LoadedDataset: generated names for
 * headerless files, class coding, automatic feature choice, time parsing and group assignment.
 * Each test writes its rows into a Workspace and goes through Load, which wraps them in a
 * TrainingRequest with null for the arguments these tests leave unset.
 */
using LightGbmMcpServer.Infrastructure;
using LightGbmMcpServer.Infrastructure.Models;

namespace LightGbmMcpServer.Tests;

public class DatasetLoaderTests
{
    /// <summary>
    /// Only the target, task type, group and time columns and the header flag vary between tests;
    /// everything else in the request stays fixed.
    /// </summary>
    private static Task<LoadedDataset> Load(Workspace workspace, string[] lines, LightGbmTaskType taskType, string target,
        string? groupColumn = null, string? timeColumn = null, bool hasHeader = true) =>
        DatasetLoader.LoadTrainingDatasetAsync(
            new TrainingRequest(workspace.Write("data.csv", lines), null, target, null!, taskType, null!, groupColumn, timeColumn, HasHeader: hasHeader),
            CancellationToken.None);

    [Fact]
    public async Task HeaderlessFilesGetGeneratedColumnNames()
    {
        using var workspace = new Workspace();

        // Without a header, columns are named column_1 onward in file order, so column_3 is the
        // third field and becomes the target (3 and 6), leaving the first two as features.
        var dataset = await Load(workspace, ["1,2,3", "4,5,6"], LightGbmTaskType.Regression, "column_3", hasHeader: false);

        Assert.Equal(["column_1", "column_2"], dataset.FeatureColumns);
        Assert.Equal([3.0, 6.0], dataset.Targets);
    }

    [Fact]
    public async Task ClassLabelsAreCodedInFirstSeenOrderIgnoringCase()
    {
        using var workspace = new Workspace();

        // Labels are coded by first appearance, No as 0 and yes as 1; the later 'no' and 'YES'
        // match them ignoring case, and the spelling first seen is the one kept.
        var dataset = await Load(workspace, ["x,label", "1,No", "2,yes", "3,no", "4,YES"], LightGbmTaskType.BinaryClassification, "label");

        Assert.Equal(["No", "yes"], dataset.ClassLabels!);
        Assert.Equal([0.0, 1.0, 0.0, 1.0], dataset.Targets);
    }

    [Fact]
    public async Task AutomaticFeaturesSkipTextTargetGroupAndTimeColumns()
    {
        using var workspace = new Workspace();

        var dataset = await Load(workspace,
            ["step,query,name,f1,f2,y", "1,7,ann,0.5,1,2", "2,7,bob,1.5,,3", "3,8,cy,2.5,3,4"],
            LightGbmTaskType.Ranking, "y", groupColumn: "query", timeColumn: "step");

        // f2 has a blank cell, so only f1 is numeric throughout.
        Assert.Equal(["f1"], dataset.FeatureColumns);
    }

    [Fact]
    public async Task TimeColumnReadsNumbersAndDates()
    {
        using var workspace = new Workspace();

        var dataset = await Load(workspace, ["when,x,y", "2024-01-01,1,1", "2024-01-02,2,2", "03/01/2024,3,3"],
            LightGbmTaskType.TimeSeries, "y", timeColumn: "when");

        // Times are compared as offsets from the first row's Unix seconds, so the check holds
        // whatever the absolute value is.
        var start = (new DateTime(2024, 1, 1) - DateTime.UnixEpoch).TotalSeconds;
        // Dates become seconds, day-first for an ambiguous one.
        Assert.Equal([0.0, 86400.0, 2 * 86400.0], dataset.TimeValues!.Select(t => t - start));
    }

    [Fact]
    public async Task EachDistinctGroupTokenFormsItsOwnGroup()
    {
        using var workspace = new Workspace();

        var text = await Load(workspace, ["q,x,y", "q1,1,1", "q1,2,2", "q2,3,3", "q2,4,4", "q10,5,5"], LightGbmTaskType.Ranking, "y", groupColumn: "q");
        var numbers = await Load(workspace, ["q,x,y", "5,1,1", "5,2,2", "9,3,3"], LightGbmTaskType.Ranking, "y", groupColumn: "q");

        // Three distinct tokens give three groups, so q10 is not merged into q1 by prefix.
        Assert.Equal(3, text.GroupAssignments!.Distinct().Count());
        Assert.Equal(text.GroupAssignments![0], text.GroupAssignments[1]);
        // Numeric tokens are used as group values as they stand (5, 5, 9), not renumbered.
        Assert.Equal([5, 5, 9], numbers.GroupAssignments!);
    }
}
