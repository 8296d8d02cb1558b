/*
 * Writes a fixed two-street GeoJSON to a temporary file, parses it with InputParser.ParseGeojson
 * and checks the graph it builds: vertices shared at equal ends, ids equal to positions, slot
 * times, edge and slot costs, each weight's probability range, the reduction of counts to one day
 * and the fitted threshold. Each test parses its own graph, so no test sees another's changes.
 */
using MagSimulator.Helpers;
using MagSimulator.Models;
using Xunit;

namespace MagSimulator.Tests;

public class InputParserTests
{
    // Two days, two slots; "First" runs (0,0)->(1,0) and "Second" (1,0)->(1,1), which has no
    // result for the second slot.
    const string Json = """
        {"features":[
          {"geometry":{"coordinates":[[0,0],[1,0]]},"properties":{"streetName":"First","distance":100,"speedLimit":36,
            "timeSets":[{"dayToTimeRanges":[{"timeRanges":["00:00-12:00"]},{"timeRanges":["00:00-12:00"]}]},
                        {"dayToTimeRanges":[{"timeRanges":["12:00-24:00"]},{"timeRanges":["12:00-24:00"]}]}],
            "segmentTimeResults":[{"timeSet":2,"averageSpeed":20,"medianSpeed":20,"sampleSize":60,"averageTravelTime":18},
                                  {"timeSet":1,"averageSpeed":30,"medianSpeed":30,"sampleSize":20,"averageTravelTime":12}]}},
          {"geometry":{"coordinates":[[1,0],[1,0.5],[1,1]]},"properties":{"streetName":"Second","distance":200,"speedLimit":72,
            "segmentTimeResults":[{"timeSet":1,"averageSpeed":60,"medianSpeed":60,"sampleSize":60,"averageTravelTime":12}]}}]}
        """;

    /// <summary>
    /// Each call writes the JSON to a new temporary file and returns a newly parsed graph; the fit
    /// inside uses an unseeded Random, so only the sign of the fitted threshold is asserted.
    /// </summary>
    static GraphModel Parse()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Json);
        new InputParser().ParseGeojson(file, out GraphModel graph);
        return graph;
    }

    [Fact]
    public void SegmentsShareVerticesAtEqualEndsAndIdsArePositions()
    {
        var graph = Parse();

        // Ends (0,0), (1,0) and (1,1) give three vertices: "Second" starts where "First" ends, so
        // they share vertex 1, and its middle point (1,0.5) adds no vertex.
        Assert.Equal(3, graph.Vertices.Count);
        Assert.Equal([0, 1, 2], graph.Vertices.Select(v => v.Id));
        Assert.Equal([0, 1], graph.Edges.Select(e => e.RelatedWeightModel));
        Assert.Same(graph.Edges[0].Vertice2, graph.Edges[1].Vertice1);
        // Both streets meet at vertex 1, so its Keys hold both names, in the order the edges were
        // read.
        Assert.Equal(["First", "Second"], graph.Vertices[1].Keys);
        // Edge 1 leaves vertex 1 and edge 0 enters it, which shows the edge lists are kept by
        // direction.
        Assert.Equal([1], graph.Vertices[1].RelatedEdgeModelsFrom);
        Assert.Equal([0], graph.Vertices[1].RelatedEdgeModelsTo);
        Assert.Equal((1.0, 1.0), (graph.Vertices[2].coordinateX, graph.Vertices[2].coordinateY));
    }

    [Fact]
    public void TimeSlotsAndCostsAreRead()
    {
        var graph = Parse();

        // The second slot "12:00-24:00" runs from noon, and 24 hours added to today gives the next
        // midnight.
        Assert.Equal(DateTime.Today.AddHours(12), graph.TimeSets[1].timeFrom);
        Assert.Equal(DateTime.Today.AddDays(1), graph.TimeSets[1].timeTo);
        // 100 m at 36 km/h, 200 m at 72 km/h.
        Assert.Equal(10, graph.Weights[0].Cost, 9);
        Assert.Equal(10, graph.Weights[1].Cost, 9);
        // Slot index 1 takes the result numbered 2 although it is listed first, since results are
        // matched by number; its averageTravelTime of 18 fills both Cost and RiskPenalty.
        Assert.Equal(18, graph.Weights[0].CostByTime[1].Cost);
        Assert.Equal(18, graph.Weights[0].CostByTime[1].RiskPenalty);
        // "Second" has no result numbered 2, so its slot-1 entry keeps zero speeds.
        Assert.Equal(0, graph.Weights[1].CostByTime[1].AverageSpeed);
    }

    [Fact]
    public void SampleSizesGiveProbabilityRangesAndAreReducedToOneDayThenFitted()
    {
        var graph = Parse();

        var first = graph.Weights[0].CostByTime[0];
        var second = graph.Weights[1].CostByTime[0];
        // Slot 0 has 20 samples on "First" and 60 on "Second", 80 in all: "First" holds (0, 20/80]
        // = (0, 0.25] and "Second" (0.25, 1].
        Assert.Equal((0.0, 0.25), (first.ProbabilityTo, first.ProbabilityFrom));
        Assert.Equal((0.25, 1.0), (second.ProbabilityTo, second.ProbabilityFrom));
        Assert.Equal(1, graph.TimeSets[0].MaxProb);
        // The total of 80 and the 20 on "First" are both halved for the two days, giving 40 and
        // 10.
        Assert.Equal(40, graph.TimeSets[0].RemainedSampleSize);
        Assert.Equal(10, first.SampleSize);
        // The mean of 20, 60, 60 and 0, over two days.
        Assert.Equal(17.5, graph.optimalSampleSize);
        Assert.All(graph.Weights, w => Assert.True(w.JWThreshold > 0));
    }
}
