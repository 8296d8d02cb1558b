using MagSimulator;
using Xunit;

namespace MagSimulator.Tests;

/// <summary>
/// Runs the program's own Main on the shipped example data, each run in a fresh working
/// directory, and reads the reports it writes there.
/// </summary>
public class ProgramTests
{
    static readonly string[] Methods = ["AllTurnOn", "NoPlanning", "NoPlanningRiskAvoid"];

    static (string dir, string guid) Run(params string[] extraArgs)
    {
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        var dir = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        try
        {
            string[] args = [Path.Combine(data, "network.geojson"), Path.Combine(data, "points.txt"), .. extraArgs];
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
}
