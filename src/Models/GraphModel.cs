/*
 * Holds a road graph for a traffic simulation: vertices, edges and per-edge weights, where each
 * weight keeps per-time-sample speed and load statistics in CostInfo entries alongside TimeSets.
 * Edges point to vertex objects, while vertices and edges refer to edges and weights by integer
 * numbers. JWFit fits a logistic curve of speed ratio against sample size for each weight.
 * costFromJW turns that curve, the current load and any risk penalty into a travel time, splitting
 * it across a time-sample boundary when needed. CreateCopy clones the graph for another
 * MethodInfo, and ReduceSampleTimes rescales the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagSimulator.Models;

class GraphModel
{

    /// <summary>
    /// Settings of the method this graph is evaluated with; CreateCopy sets it to the method passed
    /// in.
    /// </summary>
    public MethodInfo Method { get; set; }

    public List<VerticeModel> Vertices = new List<VerticeModel>();

    public List<EdgeModel> Edges = new List<EdgeModel>();
    public List<WeightModel> Weights = new List<WeightModel>();
    /// <summary>
    /// These counters are not carried over by CreateCopy, so a copy starts them at zero.
    /// </summary>
    public int THRen = 0;
    public int RiskRen = 0;
    public double optimalSampleSize = 0;
    public double extraTime = 120;
    public double extraTimeCoeff = 1.3;
    /// <summary>
    /// CreateCopy does not copy this list, so a copy starts with no drivers.
    /// </summary>
    public List<DriverInformation> ControlledDrivers = new List<DriverInformation>();
    public List<TimeSet> TimeSets = new List<TimeSet>();

    /// <summary>
    /// Builds a graph whose vertices, edges, weights, cost entries and time sets are new objects.
    /// Edges are re-linked to the copied vertices, and weights to the copied edges, by matching Id
    /// with FirstOrDefault, so a missing Id leaves a null link and a duplicate Id links to the
    /// first match. Vertices must be copied before edges, and edges before weights, for those
    /// lookups to find anything.
    /// </summary>
    public GraphModel CreateCopy (MethodInfo method)
    {
        GraphModel res = new GraphModel();
        res.Method = method;
        res.optimalSampleSize = this.optimalSampleSize;
        res.extraTime = this.extraTime;
        res.extraTimeCoeff = this.extraTimeCoeff;
        res.TimeSets = new List<TimeSet>();
        this.TimeSets.ForEach(v => {
            var newT = new TimeSet();
            newT.Id = v.Id;
            newT.MaxProb = v.MaxProb;
            newT.UsedSampleSize = v.UsedSampleSize;
            newT.RemainedSampleSize = v.RemainedSampleSize;
            newT.timeFrom = v.timeFrom;
            newT.timeTo = v.timeTo;
            res.TimeSets.Add(newT);
        });
        res.Vertices = new List<VerticeModel>();
        this.Vertices.ForEach(v =>
        {
            VerticeModel newV = new VerticeModel();
            newV.Id = v.Id;
            newV.coordinateX = v.coordinateX;
            newV.coordinateY = v.coordinateY;
            // New lists, so adding or removing ids on the copy leaves the source vertex untouched.
            newV.Keys = new List<string>(v.Keys);
            newV.RelatedEdgeModelsFrom = new List<int>(v.RelatedEdgeModelsFrom);
            newV.RelatedEdgeModelsTo = new List<int>(v.RelatedEdgeModelsTo);
            res.Vertices.Add(newV);
        });
        this.Edges.ForEach(e =>
        {
            EdgeModel newE = new EdgeModel();
            newE.Id = e.Id;
            newE.Name = e.Name;
            newE.Vertice1 = res.Vertices.Where(t => t.Id == e.Vertice1.Id).FirstOrDefault();
            newE.Vertice2 = res.Vertices.Where(t => t.Id == e.Vertice2.Id).FirstOrDefault();
            // Copied as a plain number and not re-resolved against res.Weights.
            newE.RelatedWeightModel = e.RelatedWeightModel;
            res.Edges.Add(newE);
        });

        this.Weights.ForEach(w => {
            WeightModel newW = new WeightModel();
            newW.Id = w.Id;
            newW.JWThresholdLength = w.JWThresholdLength;
            newW.JWThreshold = w.JWThreshold;
            newW.Cost = w.Cost;
            newW.Distance = w.Distance;
            newW.JWDistance = w.JWDistance;
            newW.SpeedLimit = w.SpeedLimit;
            newW.steps = w.steps;
            newW.stepsL = w.stepsL;
            newW.innerCoef = w.innerCoef;
            newW.minCoef = w.minCoef;
            newW.EdgeModel = res.Edges.Where(t => t.Id == w.EdgeModel.Id).FirstOrDefault();
            newW.altPaths = new List<AltPath>();
            // The list is new, but its Point objects are shared with the source weight because
            // Point is a class.
            newW.points = new List<Point>(w.points);
            w.altPaths.ForEach(p =>
            {
                var newP = new AltPath();
                // Path lists are new, yet the EdgeModel objects in them are the source graph's
                // edges, not the ones in res.Edges.
                newP.curPath = new PathInfo() { PredictedTime = p.curPath.PredictedTime, Path = new List<EdgeModel>(p.curPath.Path) };
                newP.DistinctConextionsNearby = p.DistinctConextionsNearby;
                newP.RelatedDriverGuid = p.RelatedDriverGuid;
                newP.PredictedTimeLoss = p.PredictedTimeLoss;
                newP.altPaths = new List<PathInfo>();
                p.altPaths.ForEach(alt =>
                {
                    newP.altPaths.Add(new PathInfo()
                    {
                        PredictedTime = alt.PredictedTime,
                        Path = new List<EdgeModel>(alt.Path),
                    });
                });
                newW.altPaths.Add(newP);
            });
            // OccuredAt and RealSampleSize are not set here, so every copied entry has OccuredAt
            // null and RealSampleSize 0. The copy's risk penalty therefore cannot apply in
            // costFromJW until OccuredAt is set again.
            w.CostByTime.ForEach(ci =>
            {
                CostInfo td = new CostInfo();
                td.BaseRisk = ci.BaseRisk;
                td.Cost = ci.Cost;
                td.CurSampleSize = ci.CurSampleSize;
                td.DriversAtTimeIds = new List<Guid>(ci.DriversAtTimeIds);
                td.MedianSpeed = ci.MedianSpeed;
                td.AverageSpeed = ci.AverageSpeed;
                td.ProbabilityFrom = ci.ProbabilityFrom;
                td.ProbabilityTo = ci.ProbabilityTo;
                td.RiskOccured = ci.RiskOccured;
                td.RiskPenalty = ci.RiskPenalty;
                td.SampleSize = ci.SampleSize;
                td.TimeSetId = ci.TimeSetId;
                newW.CostByTime.Add(td);
            });
            res.Weights.Add(newW);
        });
        return res;
    }

    /// <summary>
    /// Divides each sample-size value by days; with days 7, a SampleSize of 70 becomes 10.
    /// UsedSampleSize is left unchanged. All divided values are doubles, so days 0 gives infinities
    /// or NaN rather than an exception.
    /// </summary>
    public void ReduceSampleTimes (int days)
    {
        this.optimalSampleSize /= days;
        foreach (var e in this.Weights)
        {
            foreach (var t in e.CostByTime)
            {
                t.SampleSize /= days;
                t.CurSampleSize /= days;
            }
        }
        foreach (var t in this.TimeSets)
        {
            t.RemainedSampleSize /= days;
        }
    }

}

class MethodInfo
{
    public string Name { get; set; }
    public int MethodType { get; set; } = 1;
    public double AutonomusChance { get; set; } = 0;
    public double ExtraPoliteChance { get; set; } = 0;
    public bool UseRenavigate { get; set; } = false;
    public bool UseRenavigateRisk { get; set; } = false;
    public bool RiskAvoid { get; set; } = false;
}

class TimeSet
{
    public int Id;
    public DateTime timeFrom { get; set; }
    public DateTime timeTo { get; set; }
    public double MaxProb { get; set; }
    /// <summary>
    /// Starts at 0 and, unlike RemainedSampleSize, is not rescaled by ReduceSampleTimes.
    /// </summary>
    public double UsedSampleSize { get; set; } = 0;
    public double RemainedSampleSize { get; set; }
}

class VerticeModel
{
    public int Id;
    public List<string> Keys;
    public double coordinateX;
    public double coordinateY;
    public List<int> RelatedEdgeModelsFrom = new List<int>(); //Key value is Edge number
    public List<int> RelatedEdgeModelsTo = new List<int>(); //Key value is Edge number
}

class EdgeModel
{
    public int Id;
    public string Name;
    public VerticeModel Vertice1 { get; set; }
    public VerticeModel Vertice2 { get; set; }
    public int RelatedWeightModel;
}

class PathInfo
{
    public double PredictedTime { get; set; }
    public List<EdgeModel> Path { get; set; }
}

class RenavigateModel
{
    public WeightModel W;
    public int TimeSampleId;
}

class DriverInformation
{
    public bool IsAutonomus;
    public bool IsExtraPolite;
    public bool RiskAvoid;
    public int Method;
    public Guid DriverGuid;
    public double[] DelayAtW { get; set; }
    public int SampleSize;
    public DateTime LastPointTime { get; set; }
    public DateTime BeginsAt { get; set; }
    public PathInfo CurPath { get; set; }
    public List<EdgeModel> CompletedPath { get; set; }
    public List<PathInfo> AltPaths { get; set; }
    public VerticeModel StartPos { get; set; }
    public VerticeModel CurPos { get; set; }
    public VerticeModel FinalPos { get; set; }
    public int ThresRenavigateTry = 0;
    public int RiskRenavigateTry = 0;
    public int ThresRenavigateSucess = 0;
    public int RiskRenavigateSucess = 0;
    public int RisksFaced = 0;
    public int ThFacedLight = 0; //не успевает затормозить
    public int ThFacedHard = 0; //врезается
    public DateTime? FinalTime = null;
}

class AltPath
{
    public Guid RelatedDriverGuid;
    public PathInfo curPath { get; set; }
    public List<PathInfo> altPaths { get; set; }
    public int DistinctConextionsNearby { get; set; }
    public double PredictedTimeLoss { get; set; }
}

class WeightModel
{
    public int Id;
    public List<CostInfo> CostByTime { get; set; } = new List<CostInfo>();

    public EdgeModel EdgeModel { get; set; }

    public double Cost { get; set; }
    public double SpeedLimit { get; set; }
    public double JWDistance { get; set; }
    public double JWThreshold { get; set; }
    public double JWThresholdLength { get; set; } = 1;

    public double Distance { get; set; }
    /// <summary>
    /// Logistic value of the distance against the threshold: 0.5 when JWDistance equals
    /// JWThreshold, near 1 well below it and near 0 well above it.
    /// </summary>
    public double JW()
    {
        return 1 / (1 + Math.Pow(Math.E, JWDistance - JWThreshold));
    } 
    /// <summary>
    /// The same curve one unit further on; with JWDistance 4 and JWThreshold 5, JW gives about 0.73
    /// and JW_next gives 0.5.
    /// </summary>
    public double JW_next()
    {
        return 1 / (1 + Math.Pow(Math.E, JWDistance + 1 - JWThreshold));
    }
    /// <summary>
    /// Scales the base Cost by median speed over speed limit, so Cost 60, MedianSpeed 30 and
    /// SpeedLimit 60 give 30. When the median is 0 or SampleSize is 3 or less, it returns Cost
    /// unscaled. timeSample must be a valid index into CostByTime.
    /// </summary>
    public double costByTime(int timeSample)
    {
        if (CostByTime[timeSample].MedianSpeed != 0 && CostByTime[timeSample].SampleSize > 3)
            return Cost * CostByTime[timeSample].MedianSpeed/SpeedLimit;
        return Cost;
    }
    public double RiskCoeff (int timeSample, int count = 10)
    {
        // The threshold is shifted up by count, so the load must exceed JWThreshold + count before
        // pooled risk rises.
        return CostByTime[timeSample].CalculateRisk(SpeedLimit, JWThreshold + count);
    }
    public double costFromJW(int timeSample, DateTime curTime, int count = 10, int method = 0, bool extraPolite = false, DateTime? timeSampleLimit = null)
    {
        double cost = costByTime(timeSample);
        // Method 0 uses only the speed-scaled cost; any other method also accounts for the current
        // load CurSampleSize.
        if (method != 0)
        {
            // Without a fitted curve, the cost is quadrupled once the current load exceeds
            // SampleSize by more than 10.
            if (JWThreshold == 0)
            {
                if (CostByTime[timeSample].CurSampleSize > CostByTime[timeSample].SampleSize + 10) cost *= 4;
            }
            else
            {
                // Divides by the fitted speed ratio at the load shifted by count. With innerCoef
                // 0.6, minCoef 0.3 and CurSampleSize + count equal to JWThreshold, the divisor is
                // 0.6, so 30 becomes 50. Heavier load lowers the divisor toward minCoef and raises
                // the cost.
                cost = cost / (innerCoef * (1 / (1 + Math.Pow(Math.E, (CostByTime[timeSample].CurSampleSize - JWThreshold + count) / JWThresholdLength))) + minCoef);
                // A null OccuredAt makes this comparison false, so the penalty applies only once a
                // risk time is set and has passed.
                if (CostByTime[timeSample].RiskOccured && curTime > CostByTime[timeSample].OccuredAt)
                    cost += CostByTime[timeSample].RiskPenalty;
            }
        }
        
        // When the traversal would end after the limit, the part after it is priced in the next
        // sample. With cost 100 and the limit 40 s away, costWaited is 60, a next-sample cost of
        // 80 is scaled to 48, and the result is 40 + 48 = 88. The recursive call passes no limit,
        // so at most one split happens, and timeSample + 1 must exist in CostByTime.
        if (timeSampleLimit != null && curTime.AddSeconds(cost) > timeSampleLimit)
        {
            double costCoef = costFromJW(timeSample + 1, curTime, count, method, extraPolite);
            double costWaited = cost - (timeSampleLimit.Value - curTime).TotalSeconds;
            if (costWaited < 0) Console.WriteLine("ERROR");
            costCoef *= costWaited / cost;
            if (cost * (1 - costWaited / cost) + costCoef < 0) Console.WriteLine("ERROR");
            cost = cost * (1 - costWaited / cost) + costCoef;
        }
        return cost;
    }

    /// <summary>
    /// Fitted curve: close to innerCoef + minCoef for d well below threshold, close to minCoef well
    /// above it, halfway at threshold, with thresholdL setting how gradual the drop is.
    /// </summary>
    public double JW(double d, double threshold, double thresholdL)
    {
        return innerCoef * (1 / (1 + Math.Pow(Math.E, (d - threshold) / thresholdL))) + minCoef;
    }

    public List<Point> points { get; set; } = new List<Point>();
    public double innerCoef { get; set; } = 0;
    public double minCoef { get; set; } = 1;
    public int steps = 0;
    public int stepsL = 0;

    /// <summary>
    /// Fits innerCoef, minCoef, JWThreshold and JWThresholdLength so that JW(d, ...) follows the
    /// observed speed ratio per sample size, counting search iterations in steps and stepsL. It
    /// also re-rolls BaseRisk for every time sample. points is appended to and never cleared, so
    /// repeated calls fit over all earlier points too.
    /// </summary>
    public void JWFit(double optimalSampleSize, double err, double minStep, Random r)
    {
        steps = 0;
        stepsL = 0;
        double sl = this.SpeedLimit;
        double temSpeed = 0;
        for (int i = 0; i < CostByTime.Count; i++)
        {
            temSpeed = CostByTime[i].MedianSpeed / sl;
            CostByTime[i].RandomizeRisk(r);
            // Only time samples above the optimal size with a speed ratio over 0.2 become fit
            // points, with X the sample size and Y median speed over speed limit.
            if (CostByTime[i].SampleSize > optimalSampleSize && temSpeed > 0.2)
            {
                points.Add(new Point() { X = CostByTime[i].SampleSize, Y = temSpeed});
            }
        }
        // At least 5 points are needed. Otherwise an earlier fit is kept, or the fallback at the
        // end applies if no threshold is set.
        if (points.Count > 4)
        {
            innerCoef = points.Max(p => p.Y);
            minCoef = points.Min(p => p.Y);
            double maxD = innerCoef - minCoef;
            innerCoef -= minCoef;
            // Widens the observed range so the curve can reach past it. With Y from 0.6 to 0.8,
            // the range 0.2 is added on each side, giving minCoef 0.4 and innerCoef 0.4. When that
            // would push minCoef to 0.1 or below, minCoef is set to exactly 0.1 instead.
            if (maxD < 0.1) maxD = 0.1;
            if (minCoef - maxD > 0.1)
            {
                innerCoef += maxD;
                minCoef -= maxD;
            }
            else
            {
                maxD = minCoef - 0.1;
                innerCoef += maxD;
                minCoef -= maxD;
            }
            if (minCoef < 0) Console.WriteLine("ERROR");
            // The threshold is searched first with the length fixed at 1, starting at half the
            // optimal sample size with a step ten times that start.
            double threshold = optimalSampleSize / 2;
            double leng = 1;
            double thisStep = threshold * 10;
            double rtemp = 0;
            double rcur = 0;
            double res = 0;
            for (int i = 0; i < points.Count;i++)
            {
                rtemp += Math.Pow(Math.Abs(JW(points[i].X, threshold, leng) - points[i].Y), 2);
            }
            rtemp /= points.Count;
            // Pattern search on mean squared error: try threshold plus the step, then minus it,
            // and keep whichever improves, otherwise halve the step. It stops once the error is
            // within err or the step falls below minStep.
            while (rtemp > err)
            {
                steps++;
                res = threshold + thisStep;
                rcur = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    rcur += Math.Pow(Math.Abs(JW(points[i].X, res, leng) - points[i].Y), 2);
                }
                rcur /= points.Count;
                if (rcur < rtemp)
                {
                    rtemp = rcur;
                    threshold = res;
                    continue;
                }
                res = threshold - thisStep;
                rcur = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    rcur += Math.Pow(Math.Abs(JW(points[i].X, res, leng) - points[i].Y), 2);
                }
                rcur /= points.Count;
                if (rcur < rtemp)
                {
                    rtemp = rcur;
                    threshold = res;
                    continue;
                }
                thisStep /= 2;
                if (thisStep < minStep)
                {
                    break;
                }
            }
            // A threshold too low against the sample sizes, or a curve whose drop is under a tenth
            // of its floor, becomes 1.1 times the largest sample size, which puts the midpoint
            // beyond the observed loads. A threshold above 1.2 times the largest is capped there.
            if (threshold < CostByTime.Min(t => t.SampleSize) * 0.8 || threshold < (CostByTime.Average(t => t.SampleSize) * 0.6) || innerCoef / minCoef < 0.1)
            {
                threshold = CostByTime.Max(t => t.SampleSize) * 1.1;
            }
            else if (threshold > CostByTime.Max(t => t.SampleSize) * 1.2)
            {
                threshold = CostByTime.Max(t => t.SampleSize) * 1.2;

            }
            JWThreshold = threshold;
            // The length is then searched the same way with the threshold fixed, starting at a
            // tenth of it with step 1, toward the tighter target err * 0.01. It stops once the
            // step is below minStep or the length passes a fifth of the threshold.
            leng = JWThreshold*0.1;
            thisStep = 1;
            while (rtemp > err * 0.01)
            {
                stepsL++;
                double res2 = leng + thisStep;
                if (thisStep < minStep || leng > 0.2 * JWThreshold) {
                    break;
                }
                rcur = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    rcur += Math.Pow(Math.Abs(JW(points[i].X, JWThreshold, res2) - points[i].Y), 2);
                }
                rcur /= points.Count;
                if (rcur < rtemp)
                {
                    rtemp = rcur;
                    leng = res2;
                    continue;
                }
                res = leng - thisStep;
                rcur = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    rcur += Math.Pow(Math.Abs(JW(points[i].X, JWThreshold, res) - points[i].Y), 2);
                }
                rcur /= points.Count;
                if (rcur < rtemp)
                {
                    rtemp = rcur;
                    leng = res;
                    continue;
                }
                thisStep /= 2;
            }
            JWThresholdLength = leng;
        }
        // Fallback when no threshold is set: the curve falls from 1 to the ratio of lowest to
        // highest average speed, so speeds 20 and 50 give minCoef 0.4 and innerCoef 0.6. It is
        // centred on the mean sample size, with the length reaching to the largest.
        if (JWThreshold == 0)
        {
            minCoef = CostByTime.Min(p => p.AverageSpeed) / CostByTime.Max(p => p.AverageSpeed);
            innerCoef = 1 - minCoef;
            JWThreshold = CostByTime.Average(t => t.SampleSize);
            JWThresholdLength = CostByTime.Max(t => t.SampleSize) - JWThreshold;
        }
    }
    
    public List<AltPath> altPaths { get; set; } = new List<AltPath>();
}

class CostInfo
{
    public int TimeSetId;
    public double AverageSpeed;
    public double ProbabilityFrom;
    public double ProbabilityTo;
    public double MedianSpeed;
    public double SampleSize;
    public double CurSampleSize;
    public double RealSampleSize;
    public double Cost;
    public double RiskPenalty;
    public DateTime? OccuredAt = null;
    public double BaseRisk { get; set; }
    public List<Guid> DriversAtTimeIds = new List<Guid>();
    public bool RiskOccured = false;
    /// <summary>
    /// pooledCoef stays 0 until CurSampleSize exceeds threshold, then is 1 plus a fifth of the
    /// excess, and combinedCoef counts only from 2. With CurSampleSize 20, threshold 10, and
    /// AverageSpeed and speedLimit both 50, pooledCoef is 3, speedCoef 1 and combinedCoef 3,
    /// summing to 0.5, which is capped to give BaseRisk + 0.3.
    /// </summary>
    public double CalculateRisk (double speedLimit, double threshold)
    {
        double pooledCoef = CurSampleSize > threshold ? 1 + (CurSampleSize - threshold) / 5 : 0;
        double speedCoef = Math.Pow(5, AverageSpeed / 50 * (AverageSpeed/speedLimit)) / 5;
        double combinedCoef = speedCoef * pooledCoef < 2 ? 0 : speedCoef * pooledCoef;
        return BaseRisk + Math.Min(0.3, 0.05*pooledCoef + 0.05 * speedCoef + 0.1 * combinedCoef);
    }
    public void RandomizeRisk(Random r)
    {
        // BaseRisk falls between 0 and just under 0.1.
        BaseRisk = 0.1 * r.NextDouble();
    }
}

class Point
{
    /// <summary>
    /// In JWFit, X is a sample size and Y a speed ratio.
    /// </summary>
    public double X, Y;
}

class HelperModels
{
}
