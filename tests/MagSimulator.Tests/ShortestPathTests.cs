/*
 * Builds small directed graphs with fixed edge costs and tests ShortestPath. A_Star_Threshold is
 * checked for routes ranked by price with paths listed from the destination back, for the
 * extraTime ceiling and for a start outside every slot. A_Star and A_Star_DistanceMovement are
 * checked on equal costs. Renavigate is checked for moving a driver's load and id off a jammed
 * edge onto a new route, in the slots the old path was loaded in.
 */
using MagSimulator.Helpers;
using MagSimulator.Models;
using Xunit;

namespace MagSimulator.Tests;

public class ShortestPathTests
{
    /// <summary>
    /// One hour into today falls in the default day-long slot; a day later falls in none.
    /// </summary>
    static readonly DateTime Now = DateTime.Today.AddHours(1);

    // From 0 to 3: via 1 (5 s + 15 s), via 2 (14 s + 10 s) or straight (1000 s).
    static GraphModel Graph(params DateTime[] slotEnds) => Network(slotEnds, (0, 1, 5.0), (1, 3, 15.0), (0, 2, 14.0), (2, 3, 10.0), (0, 3, 1000.0));

    // Slots run back to back from midnight to each end given, by default one slot for the day.
    static GraphModel Network(DateTime[] slotEnds, params (int from, int to, double cost)[] edges)
    {
        var graph = new GraphModel();
        // Without slot ends one slot spans today to the next midnight; otherwise each slot starts
        // where the one before it ends.
        foreach (var end in slotEnds.Length == 0 ? [DateTime.Today.AddDays(1)] : slotEnds)
            graph.TimeSets.Add(new TimeSet { Id = graph.TimeSets.Count, timeFrom = graph.TimeSets.LastOrDefault()?.timeTo ?? DateTime.Today, timeTo = end });
        // Vertices run from 0 to the highest index any edge names, so every edge end exists and
        // ids equal positions.
        for (int i = 0; i <= edges.Max(e => Math.Max(e.from, e.to)); i++) graph.Vertices.Add(new VerticeModel { Id = i, Keys = [] });
        foreach (var (from, to, cost) in edges)
        {
            var edge = new EdgeModel { Id = graph.Edges.Count, Vertice1 = graph.Vertices[from], Vertice2 = graph.Vertices[to], RelatedWeightModel = graph.Weights.Count };
            graph.Edges.Add(edge);
            // Every weight gets the same speed limit, threshold and coefficients and one empty
            // CostInfo per slot, so routes differ only by the given costs.
            graph.Weights.Add(new WeightModel { Id = edge.Id, EdgeModel = edge, Cost = cost, SpeedLimit = 50, JWThreshold = 10, innerCoef = 0.8, minCoef = 0.2, CostByTime = graph.TimeSets.Select(_ => new CostInfo()).ToList() });
        }
        return graph;
    }

    /// <summary>
    /// An autonomous driver carrying 4 samples, at vertex 0 and bound for the last vertex, with the
    /// cost method passed in.
    /// </summary>
    static DriverInformation Driver(GraphModel graph, int method) => new()
    {
        IsAutonomus = true, Method = method, SampleSize = 4, DriverGuid = Guid.NewGuid(), LastPointTime = Now,
        StartPos = graph.Vertices[0], CurPos = graph.Vertices[0], FinalPos = graph.Vertices.Last(), AltPaths = [], CompletedPath = []
    };

    [Fact]
    public void CheapestRouteComesFirstDestinationFirstAndAlternativesStayUnderTheCeiling()
    {
        var graph = Graph();
        var routes = ShortestPath.A_Star_Threshold(graph, graph.Vertices[0], graph.Vertices[3], Now, Driver(graph, 0));

        // 0-1-3 at 5 + 15 = 20 s comes before 0-2-3 at 14 + 10 = 24 s, and each path lists edges
        // from the destination back; the 1000 s edge is not among the routes.
        Assert.Equal([(20.0, [1, 0]), (24.0, [3, 2])], routes.Select(r => (r.price, r.path.Select(e => e.Id).ToArray())));
        // With a ceiling of max(20 * 1.1, 20 + 0) = 22 s the 24 s route is not offered.
        graph.extraTime = 0;
        graph.extraTimeCoeff = 1.1;
        Assert.Single(ShortestPath.A_Star_Threshold(graph, graph.Vertices[0], graph.Vertices[3], Now, Driver(graph, 0)));
    }

    [Fact]
    public void EqualCostsNeitherCrashTheSearchNorDropAVertex()
    {
        // Both edges from 0 cost 10; 3 improves from 30 to 15, which 4 holds already; 6 is reached
        // at 25, which 5 holds already. Only 0-2-3-6 leads to 6.
        var graph = Network([], (0, 1, 10.0), (0, 2, 10.0), (0, 3, 30.0), (1, 4, 5.0), (2, 3, 5.0), (4, 5, 10.0), (3, 6, 10.0), (6, 7, 1.0));

        // Edge ids 6, 4, 1 are 3-6, 2-3 and 0-2 read backwards, so both searches settle vertex 3
        // at 15 despite the ties and find the only way to 6.
        Assert.Equal([6, 4, 1], ShortestPath.A_Star(graph, graph.Vertices[0], graph.Vertices[6], Now).Select(e => e.Id));
        Assert.Equal([6, 4, 1], ShortestPath.A_Star_DistanceMovement(graph, graph.Vertices[0], graph.Vertices[6], 0, Now).Select(e => e.Id));
    }

    [Fact]
    public void NoRouteWhenTheStartLiesInNoSlot()
    {
        var graph = Graph();

        // A start a day later lies in no slot, so no list at all comes back, unlike the empty list
        // of the last test.
        Assert.Null(ShortestPath.A_Star_Threshold(graph, graph.Vertices[0], graph.Vertices[3], Now.AddDays(1), Driver(graph, 0)));
    }

    [Fact]
    public void DriverOnAJammedEdgeIsMovedToARouteAvoidingIt()
    {
        var graph = Graph();
        var driver = Driver(graph, 1);
        driver.CurPath = new PathInfo { Path = [graph.Edges[1], graph.Edges[0]] };
        // The driver's 4 samples and id sit on both edges of its path 0-1-3 in slot 0, as for a
        // driver already placed.
        foreach (var w in new[] { graph.Weights[0], graph.Weights[1] })
        {
            w.CostByTime[0].CurSampleSize = driver.SampleSize;
            w.CostByTime[0].DriversAtTimeIds.Add(driver.DriverGuid);
        }
        var jammed = graph.Weights[1];
        // A load of 100 on edge 1 stands for the jam.
        jammed.CostByTime[0].CurSampleSize = 100;

        ShortestPath.Renavigate(graph, jammed, 0, Now, [driver], Guid.NewGuid());

        Assert.Equal([3, 2], driver.CurPath.Path.Select(e => e.Id));
        Assert.Equal((1, 1, 0), (driver.ThresRenavigateTry, driver.ThresRenavigateSucess, driver.RiskRenavigateTry));
        // 100 - 4 = 96: only this driver's share leaves the jammed edge.
        Assert.Equal(96, jammed.CostByTime[0].CurSampleSize);
        Assert.DoesNotContain(driver.DriverGuid, jammed.CostByTime[0].DriversAtTimeIds);
        // The edge the driver is on keeps its load; the new edges take it.
        Assert.Equal(4, graph.Weights[0].CostByTime[0].CurSampleSize);
        Assert.All(new[] { graph.Weights[2], graph.Weights[3] }, w =>
        {
            Assert.Equal(4, w.CostByTime[0].CurSampleSize);
            Assert.Contains(driver.DriverGuid, w.CostByTime[0].DriversAtTimeIds);
        });
        Assert.Equal([1, 0], driver.CompletedPath.Select(e => e.Id));
    }

    [Fact]
    public void ReroutingUnloadsTheOldPathFromTheSlotsItWasLoadedIn()
    {
        // The first slot ends 3 s in: the driver's first edge runs into the second slot, the jammed
        // edge after it lies wholly in the second.
        var graph = Graph(Now.AddSeconds(3), DateTime.Today.AddDays(1));
        var driver = Driver(graph, 1);
        driver.CurPath = new PathInfo { Path = [graph.Edges[1], graph.Edges[0]] };
        // Edge 0 costs 5 s and the first slot ends 3 s in, so it is loaded in both slots; edge 1
        // starts after 5 s and is loaded in slot 1 alone.
        foreach (var (w, slot) in new[] { (graph.Weights[0], 0), (graph.Weights[0], 1), (graph.Weights[1], 1) })
        {
            w.CostByTime[slot].CurSampleSize = driver.SampleSize;
            w.CostByTime[slot].DriversAtTimeIds.Add(driver.DriverGuid);
        }
        var jammed = graph.Weights[1];
        jammed.CostByTime[1].CurSampleSize = 100;

        ShortestPath.Renavigate(graph, jammed, 1, Now, [driver], Guid.NewGuid());

        Assert.Equal([3, 2], driver.CurPath.Path.Select(e => e.Id));
        // Slot 0 of the jammed edge was never loaded, so it stays at 0 rather than going below it;
        // slot 1 drops from 100 to 96.
        Assert.Equal(0, jammed.CostByTime[0].CurSampleSize);
        Assert.Equal(96, jammed.CostByTime[1].CurSampleSize);
        Assert.DoesNotContain(driver.DriverGuid, jammed.CostByTime[1].DriversAtTimeIds);
    }

    [Fact]
    public void ARerouteWhoseSearchRunsPastTheLastSlotLeavesTheDriverAsItIs()
    {
        // The day's only slot ends as vertex 2 is reached, so no route to it can be priced.
        var graph = Network([Now.AddSeconds(10)], (0, 1, 5.0), (1, 2, 5.0));
        var driver = Driver(graph, 0);
        driver.CurPath = new PathInfo { Path = [graph.Edges[1], graph.Edges[0]] };
        graph.Weights[1].CostByTime[0].DriversAtTimeIds.Add(driver.DriverGuid);

        // The search finds no priced route and returns an empty list; Renavigate then keeps the
        // old path but still counts one try and no success.
        Assert.Empty(ShortestPath.A_Star_Threshold(graph, graph.Vertices[0], graph.Vertices[2], Now, driver));
        ShortestPath.Renavigate(graph, graph.Weights[1], 0, Now, [driver], Guid.NewGuid());

        Assert.Equal([1, 0], driver.CurPath.Path.Select(e => e.Id));
        Assert.Equal((1, 0), (driver.ThresRenavigateTry, driver.ThresRenavigateSucess));
    }
}
