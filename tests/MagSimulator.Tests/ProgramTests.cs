using MagSimulator;
using Newtonsoft.Json;
using Xunit;

namespace MagSimulator.Tests;

/// <summary>
/// Runs the program's own Main on the shipped example data, each run in a fresh working
/// directory, and reads the reports it writes there.
/// </summary>
public class ProgramTests
{
    static readonly string[] Methods = ["AllTurnOn", "NoPlanning", "NoPlanningRiskAvoid"];

    static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

    static (string dir, string guid) Run(params string[] extraArgs) => RunOn(Path.Combine(Data, "network.geojson"), extraArgs);

    static (string dir, string guid) RunOn(string network, params string[] extraArgs)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        try
        {
            string[] args = [network, Path.Combine(Data, "points.txt"), .. extraArgs];
            typeof(Program).Assembly.EntryPoint!.Invoke(null, [args]);
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
        var progression = Path.GetFileName(Directory.GetFiles(dir, "*ProgressionOutput*").Single());
        return (dir, progression.Substring(progression.IndexOf("ProgressionOutput") + "ProgressionOutput".Length, 36));
    }

    static string[] Report(string dir, string name) => File.ReadAllLines(Path.Combine(dir, $@".\{name}.txt"));

    // One-way roads at 180 km/h: A-B and B-C take 40 s each, A-C 100 s. Only A-C has traffic in
    // the first slot, so every trip runs from A to C by way of B. A-B and B-C have 10 samples in
    // the second slot alone, which puts their jam threshold at 5: two drivers jam them.
    static string Network(string split, int traffic)
    {
        object Road(string name, int from, int to, int metres, int first, int second) => new
        {
            geometry = new { coordinates = new[] { new[] { from, 0 }, new[] { to, 0 } } },
            properties = new
            {
                streetName = name, distance = metres, speedLimit = 180,
                timeSets = new[] { "00:00-" + split, split + "-24:00" }.Select(r => new { dayToTimeRanges = new[] { new { timeRanges = new[] { r } } } }),
                segmentTimeResults = new[] { first, second }.Select((samples, i) => new { timeSet = i + 1, averageSpeed = 180, medianSpeed = 180, sampleSize = samples, averageTravelTime = metres / 50 })
            }
        };
        var file = Path.GetTempFileName();
        File.WriteAllText(file, JsonConvert.SerializeObject(new { features = new[] { Road("A-B", 0, 1, 2000, 0, 10), Road("B-C", 1, 2, 2000, 0, 10), Road("A-C", 0, 2, 5000, traffic, traffic) } }));
        return file;
    }

    [Fact]
    public void NormalRunWritesRoutesProgressionAndFinalReport()
    {
        var (dir, guid) = Run("false");

        foreach (var method in Methods)
        {
            var routes = Report(dir, $"Output{method}{guid}");
            Assert.Contains(routes, l => l.StartsWith("From: ") && l.Contains(" x "));
            Assert.Contains(routes, l => l.StartsWith("To: "));
            Assert.Contains(routes, l => l.StartsWith("Total cost: "));
        }
        Assert.Equal(3, Report(dir, $"ProgressionOutput{guid}").Length);
        var final = Report(dir, $"OutputFinal{guid}");
        Assert.Equal(100, Array.FindIndex(final, l => l.StartsWith("Light TH Def")));
        Assert.Equal(100 + 1 + 3 + 2 * 3, final.Length);
    }

    [Fact]
    public void CalibrationRunWritesTenProgressionLinesPerMethod()
    {
        var (dir, guid) = Run("true");

        Assert.Equal(30, Report(dir, $"ProgressionOutput{guid}").Length);
    }

    [Fact]
    public void RunWithoutTripsReportsNoIncidentsInsteadOfCrashing()
    {
        var (dir, guid) = Run("false", "abc");

        Assert.All(Report(dir, $"ProgressionOutput{guid}"), l => Assert.Contains("\tRisks\t0\tavgTimeTillRik\t0", l));
        Assert.Equal(3, Report(dir, $"ProgressionOutput{guid}").Length);
        var final = Report(dir, $"OutputFinal{guid}");
        Assert.StartsWith("Light TH Def", final[0]);
        Assert.Equal(1 + 3 + 2 * 3, final.Length);
    }

    [Fact]
    public void JamsAreCheckedInTheSlotsTheTripUsesAndEachTryIsCountedOnce()
    {
        // The second trip leaves at 32 s, while the first is still on A-B, and arrives at 112 s,
        // before the first slot ends at 120 s.
        var (dir, guid) = RunOn(Network("00:02", 30), "false", "2");

        // AllTurnOn: A-B and B-C are jammed; each is tried on the first driver, who cannot avoid it.
        Assert.EndsWith("\t2\t2\t0", Report(dir, $"OutputFinal{guid}")[6]);
    }

    [Fact]
    public void IncidentsAfterADriverHasPassedAreNotCountedOnItsPaths()
    {
        // The first trip ends at 80 s; the second leaves at 09:36, and the thousands of incident
        // draws then strike every road in the first slot, almost surely.
        var (dir, guid) = RunOn(Network("12:00", 10), "false", "2");

        var final = Report(dir, $"OutputFinal{guid}");
        Assert.NotEqual("0", final[6].Split('\t')[0]);
        Assert.All([final[7], final[9], final[11]], row => Assert.StartsWith("0\t0\t", row));
    }
}
