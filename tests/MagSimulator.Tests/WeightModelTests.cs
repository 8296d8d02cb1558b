/*
 * Tests the cost and fitting code of WeightModel and the risk formula of CostInfo. costFromJW is
 * traced for the speed-scaled cost of method 0, for congestion under method 1 with and without a
 * threshold, for an incident penalty that starts after the incident and for a trip crossing into
 * the next slot. JWFit is tested with six slots that are all well sampled and again with too few,
 * and CalculateRisk around its threshold and cap.
 */
using MagSimulator.Models;
using Xunit;

namespace MagSimulator.Tests;

public class WeightModelCostTests
{
    /// <summary>
    /// One hour into today, inside the slots these weights are given.
    /// </summary>
    static readonly DateTime Now = DateTime.Today.AddHours(1);

    // Cost 100 s at the limit; the first slot's median is half the limit, the next slot's the limit.
    static WeightModel Weight() => new()
    {
        Cost = 100, SpeedLimit = 50, JWThreshold = 20, JWThresholdLength = 1, innerCoef = 0.8, minCoef = 0.2,
        CostByTime = [new CostInfo { MedianSpeed = 25, SampleSize = 10 }, new CostInfo { MedianSpeed = 50, SampleSize = 10 }]
    };

    [Fact]
    public void MethodZeroUsesOnlyTheSpeedScaledCost()
    {
        var w = Weight();
        w.CostByTime[0].CurSampleSize = 1000;
        w.CostByTime[0].RiskOccured = true;
        w.CostByTime[0].OccuredAt = Now.AddHours(-1);
        w.CostByTime[0].RiskPenalty = 30;

        // Method 0 scales 100 s by median 25 over limit 50 to 50 s and ignores the load of 1000
        // and the past incident; at a slot SampleSize of 3 the plain 100 s comes back.
        Assert.Equal(50, w.costFromJW(0, Now, 10, 0));
        w.CostByTime[0].SampleSize = 3;
        Assert.Equal(100, w.costFromJW(0, Now, 10, 0));
    }

    [Fact]
    public void CongestionBranchRaisesCostWithLoad()
    {
        var w = Weight();

        // With no load the cost is 50 s; a load of 30 against a threshold of 20 raises it to 250
        // s.
        Assert.Equal(50, w.costFromJW(0, Now, 10, 1), 2);
        w.CostByTime[0].CurSampleSize = 30;
        Assert.Equal(250, w.costFromJW(0, Now, 10, 1), 3);
    }

    [Fact]
    public void WithoutThresholdAFlatFourfoldPenaltyAppliesMoreThanTenOverTheUsualLoad()
    {
        var w = Weight();
        // With no threshold a load of 20, just 10 over the slot's 10 samples, keeps 50 s, and 21
        // gives 4 x 50 = 200 s.
        w.JWThreshold = 0;
        w.CostByTime[0].CurSampleSize = 20;

        Assert.Equal(50, w.costFromJW(0, Now, 10, 1));
        w.CostByTime[0].CurSampleSize = 21;
        Assert.Equal(200, w.costFromJW(0, Now, 10, 1));
    }

    [Fact]
    public void RiskPenaltyIsAddedOnlyAfterTheIncident()
    {
        var w = Weight();
        double before = w.costFromJW(0, Now, 10, 1);
        w.CostByTime[0].RiskOccured = true;
        // An incident at Now adds nothing to a trip at Now, and the full 30 s one second later.
        w.CostByTime[0].OccuredAt = Now;
        w.CostByTime[0].RiskPenalty = 30;

        Assert.Equal(before, w.costFromJW(0, Now, 10, 1));
        Assert.Equal(before + 30, w.costFromJW(0, Now.AddSeconds(1), 10, 1), 3);
    }

    /// <summary>
    /// 20 of 50 s at this slot's rate give 0.4 x 50 = 20, and 0.6 x 100 = 60 from the next slot, 80
    /// in all.
    /// </summary>
    [Fact]
    public void TravelPastTheSlotEndIsCostedPartlyAtTheNextSlotsRate()
    {
        // 20 of the 50 s fall in this slot; the other 60% is costed at the next slot's 100 s.
        Assert.Equal(80, Weight().costFromJW(0, Now, 10, 0, false, Now.AddSeconds(20)), 9);
    }
}

public class WeightModelFitTests
{
    // Speeds fall as the sample size rises: ratios 0.9 down to 0.3 of the limit.
    static WeightModel Weight()
    {
        // Six slots with 10 to 60 samples and speeds falling from 45 to 15, 0.9 to 0.3 of the 50
        // limit.
        var w = new WeightModel { SpeedLimit = 50 };
        double[] speeds = [45, 42, 38, 30, 22, 15];
        for (int i = 0; i < speeds.Length; i++)
            w.CostByTime.Add(new CostInfo { SampleSize = 10 * (i + 1), MedianSpeed = speeds[i], AverageSpeed = speeds[i] });
        return w;
    }

    [Fact]
    public void MoreThanFourWellSampledSlotsGiveAFittedThreshold()
    {
        var w = Weight();
        // An optimal sample size of 5 leaves all six slots well sampled; the seeded Random keeps
        // the fitted values the same on each run.
        w.JWFit(5, 0.01, 0.1, new Random(1));

        Assert.Equal(6, w.points.Count);
        Assert.Equal(0.1, w.minCoef, 9);
        Assert.Equal(0.8, w.innerCoef, 9);
        Assert.InRange(w.JWThreshold, 10 * 0.8, 60 * 1.2);
        Assert.InRange(w.JWThresholdLength, 0.1 * w.JWThreshold, 0.2 * w.JWThreshold + 1);
        Assert.All(w.CostByTime, c => Assert.InRange(c.BaseRisk, 0, 0.1));
    }

    [Fact]
    public void FewerWellSampledSlotsFallBackToTheAverageSpeedSpread()
    {
        var w = Weight();
        // At 45 only the slots of 50 and 60 samples reach the optimal size, so the fit falls back
        // and gives a threshold of 35 and a length of 25.
        w.JWFit(45, 0.01, 0.1, new Random(1));

        Assert.Equal(1.0 / 3, w.minCoef, 9);
        Assert.Equal(2.0 / 3, w.innerCoef, 9);
        Assert.Equal(35, w.JWThreshold);
        Assert.Equal(25, w.JWThresholdLength);
    }
}

public class CostInfoTests
{
    [Fact]
    public void LoadCountsOnlyAboveTheThresholdAndExtraRiskIsCapped()
    {
        // At zero speed the speed term is 5^0 / 5 = 0.2, which adds 0.01.
        var c = new CostInfo { BaseRisk = 0.05, CurSampleSize = 20 };

        // A load of 20 at threshold 20 adds no load term: 0.05 + 0.01 = 0.06; one more sample adds
        // 0.05 x 1.2, and a load of 1000 is capped at 0.35.
        Assert.Equal(0.06, c.CalculateRisk(50, 20), 9);
        c.CurSampleSize = 21;
        Assert.Equal(0.05 + 0.01 + 0.05 * 1.2, c.CalculateRisk(50, 20), 9);
        c.CurSampleSize = 1000;
        Assert.Equal(0.35, c.CalculateRisk(50, 20), 9);
    }
}
