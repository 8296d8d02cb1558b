/*
 * Tests two GraphModel operations on a small hand-built graph. The copy test checks that
 * CreateCopy keeps a weight's fitted cost curve and a driver's current path, that the copy's edges
 * and weights point at the copy's own vertices and edges, and that changing the copy's loads,
 * driver ids and used sample size leaves the source unchanged. The reduce test traces
 * ReduceSampleTimes(2) through every count it touches.
 */
using MagSimulator.Models;
using Xunit;

namespace MagSimulator.Tests;

public class GraphModelTests
{
    /// <summary>
    /// One slot for the whole day and edge "A" from vertex 0 to vertex 1, with one weight holding
    /// 10 samples and a current load of 6. optimalSampleSize 8 and RemainedSampleSize 20 give the
    /// reduce test even numbers to halve.
    /// </summary>
    static GraphModel Graph()
    {
        var graph = new GraphModel { optimalSampleSize = 8 };
        graph.TimeSets.Add(new TimeSet { Id = 0, timeFrom = DateTime.Today, timeTo = DateTime.Today.AddDays(1), RemainedSampleSize = 20 });
        graph.Vertices.Add(new VerticeModel { Id = 0, Keys = ["A"] });
        graph.Vertices.Add(new VerticeModel { Id = 1, Keys = ["A"] });
        graph.Edges.Add(new EdgeModel { Id = 0, Name = "A", Vertice1 = graph.Vertices[0], Vertice2 = graph.Vertices[1] });
        graph.Weights.Add(new WeightModel { Id = 0, EdgeModel = graph.Edges[0], CostByTime = [new CostInfo { SampleSize = 10, CurSampleSize = 6 }] });
        return graph;
    }

    [Fact]
    public void CopyPointsAtItsOwnPartsAndLoadingItLeavesTheSourceUntouched()
    {
        var source = Graph();
        var weight = source.Weights[0];
        (weight.Cost, weight.JWThreshold, weight.innerCoef, weight.minCoef) = (10, 5, 0.8, 0.2);
        PathInfo current = new() { Path = [source.Edges[0]] }, other = new() { Path = [] };
        weight.altPaths.Add(new AltPath { curPath = current, altPaths = [other] });
        var copy = source.CreateCopy(new MethodInfo { Name = "copy" });

        // The fitted curve and a driver's current path come along.
        Assert.Equal(weight.costFromJW(0, DateTime.Today, 4, 1), copy.Weights[0].costFromJW(0, DateTime.Today, 4, 1));
        Assert.Equal(current.Path, copy.Weights[0].altPaths[0].curPath.Path);

        // The copy's edge ends and weight edge are the copy's own objects, found by Assert.Same,
        // so later changes through the copy's graph reach only the copy.
        Assert.Same(copy.Vertices[0], copy.Edges[0].Vertice1);
        Assert.Same(copy.Vertices[1], copy.Edges[0].Vertice2);
        Assert.Same(copy.Edges[0], copy.Weights[0].EdgeModel);
        // On the copy the load goes 6 to 10, a driver id is added and 4 samples are marked used;
        // the source must still read 6, no ids and 0.
        copy.Weights[0].CostByTime[0].CurSampleSize += 4;
        copy.Weights[0].CostByTime[0].DriversAtTimeIds.Add(Guid.NewGuid());
        copy.TimeSets[0].UsedSampleSize = 4;
        Assert.Equal(6, source.Weights[0].CostByTime[0].CurSampleSize);
        Assert.Empty(source.Weights[0].CostByTime[0].DriversAtTimeIds);
        Assert.Equal(0, source.TimeSets[0].UsedSampleSize);
    }

    [Fact]
    public void ReducingDividesEveryCountOnce()
    {
        var graph = Graph();
        // Two days: optimalSampleSize 8 to 4, SampleSize 10 to 5, CurSampleSize 6 to 3 and
        // RemainedSampleSize 20 to 10, each halved just once.
        graph.ReduceSampleTimes(2);

        Assert.Equal(4, graph.optimalSampleSize);
        Assert.Equal(5, graph.Weights[0].CostByTime[0].SampleSize);
        Assert.Equal(3, graph.Weights[0].CostByTime[0].CurSampleSize);
        Assert.Equal(10, graph.TimeSets[0].RemainedSampleSize);
    }
}
