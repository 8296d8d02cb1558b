/*
 * Runs a traffic simulation. It reads a road graph from GeoJSON, makes three copies with different
 * routing settings, and feeds all three the same stream of random drivers. For each new driver,
 * the clock jumps forward and unfinished drivers on every copy move along their paths. A start and
 * end vertex are then drawn by probability, and each copy routes the driver, books its load onto
 * per-interval edge records and may reroute others. Random risk events follow. In calibration mode
 * the run repeats, seeding each run with the last run's loads. Finished drivers are then compared
 * with solo routes on a fourth copy, and totals are written to files tagged with a run GUID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MagSimulator.Helpers;
using MagSimulator.Models;

namespace MagSimulator
{
    class Program
    {
        static void Main(string[] args)
        {
            //args[0]-путь до графа, args[1]-начальная конечная координата, args[2] - калибровка, args[3] - число водителей
            double prob;
            // Calibration is on only for the exact, case-sensitive string "true". With fewer than
            // three arguments, the indexing here throws.
            bool CalibrationMode = args[2] == "true";
            int numDrivers = 100;
            // If the fourth argument does not parse, TryParse leaves numDrivers at 0, so no
            // drivers are generated at all.
            if (args.Count() > 3) int.TryParse(args[3], out numDrivers);
            // numRuns matters only in calibration mode; otherwise the outer do-while runs once.
            int numRuns = 10;

            Random rand = new Random();
            InputParser parser = new InputParser();

            GraphModel textInput;
            // textInput stays the template: every strategy copy is made from it, and its time sets
            // drive the clock and the choice of start and end vertices.
            parser.ParseGeojson(args[0], out textInput);

            // The second argument names a file whose first two lines each hold two space-separated
            // numbers. They are parsed with the current culture's number format.
            StreamReader sr = File.OpenText(args[1]);
            string s = sr.ReadLine();

            var arr = s.Split(' ');
            double x1 = double.Parse(arr[0]);
            double y1 = double.Parse(arr[1]);
            s = sr.ReadLine();
            arr = s.Split(' ');
            double x2 = double.Parse(arr[0]);
            double y2 = double.Parse(arr[1]);
            sr.Close();

            // overallTime is the end of the first interval, not of the last one, so overallTime
            // minus startTime is the first interval's length. That length scales every time skip
            // below.
            var startTime = textInput.TimeSets[0].timeFrom;
            var overallTime = textInput.TimeSets[0].timeTo;
            DateTime curTime = textInput.TimeSets[0].timeFrom;
            double sumRouteDuration = 0;

            // The coordinates written out later always use '.' as the decimal separator, whatever
            // the machine's culture.
            NumberFormatInfo provider = new NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";

            TimeSet ts = null;
            int timeSampleId = -1;
            TimeSet startTimeSample = null;
            int startTimeSampleId = -1;
            double cost = 0;
            // Each simulated driver adds this load to every edge-interval it crosses, and to its
            // interval's UsedSampleSize.
            int SampleSize = 4;
            List<GraphModel> listGraphs = new List<GraphModel>();
            // guidCurr tags method names and output file names, so separate runs write to distinct
            // files.
            var guidCurr = Guid.NewGuid();

            // This copy is not in listGraphs, so no drivers are ever booked on it. It serves only
            // for the solo baseline routes and the default jam counts at the end.
            var graph = textInput.CreateCopy(new MethodInfo
            {
                Name = "AllTurnOn" + guidCurr,
                AutonomusChance = 0,
                ExtraPoliteChance = 0,
                MethodType = 1,
                UseRenavigate = true,
                UseRenavigateRisk = true,
                RiskAvoid = true
            });

            // Each interval's current load on this copy is set to its SampleSize, so routing on it
            // sees the baseline load.
            foreach (var w in graph.Weights)
            {
                foreach (var ti in w.CostByTime)
                {
                    ti.CurSampleSize = ti.SampleSize;
                }
            }

            // listGraphs holds three strategies. The first (MethodType 1) reroutes on threshold
            // and on risk. The second (MethodType 0) does no rerouting. The third matches the
            // second but with RiskAvoid false. Index 0 is also the reference copy for
            // UsedSampleSize.
            listGraphs.Add(textInput.CreateCopy(new MethodInfo
            {
                Name = "AllTurnOn" + guidCurr,
                AutonomusChance = 0,
                ExtraPoliteChance = 0,
                MethodType = 1,
                UseRenavigate = true,
                UseRenavigateRisk = true,
                RiskAvoid = true
            }));

            listGraphs.Add(textInput.CreateCopy(new MethodInfo
            {
                Name = "NoPlanning" + guidCurr,
                AutonomusChance = 0,
                ExtraPoliteChance = 0,
                MethodType = 0,
                UseRenavigate = false,
                UseRenavigateRisk = false,
                RiskAvoid = true
            }));

            // extraTime and extraTimeCoeff are set only on the two MethodType 0 copies; the first
            // copy keeps whatever CreateCopy gave it.
            listGraphs.Last().extraTime = 60;
            listGraphs.Last().extraTimeCoeff = 1.2;

            listGraphs.Add(textInput.CreateCopy(new MethodInfo
            {
                Name = "NoPlanningRiskAvoid" + guidCurr,
                AutonomusChance = 0,
                ExtraPoliteChance = 0,
                MethodType = 0,
                UseRenavigate = false,
                UseRenavigateRisk = false,
                RiskAvoid = false
            }));

            listGraphs.Last().extraTime = 60;
            listGraphs.Last().extraTimeCoeff = 1.2;

            // runNum counts finished runs; the loop repeats only while calibrating and fewer than
            // numRuns runs are done.
            int runNum = 0;
            do
            {
                using StreamWriter fileProgression = new StreamWriter(Path.Combine($@".\ProgressionOutput{guidCurr}.txt"), true, Encoding.UTF8);
                // Each step adds one driver, after moving time forward and advancing the drivers
                // already on the road.
                for (int i = 0; i < numDrivers; i++)
                {
                    int startNum = 0;
                    int endNum = 0;

                    // The interval is the one containing curTime. If curTime is past every
                    // interval, FirstOrDefault returns null and reading Id throws.
                    startTimeSample = textInput.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime && t.timeTo > curTime);
                    startTimeSampleId = startTimeSample.Id;
                    ts = textInput.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime && t.timeTo > curTime);
                    timeSampleId = ts.Id;

                    double timeToSkip = 0.0;
                    // The template takes the first strategy copy's booked load for this interval,
                    // so the skip length follows how full that interval already is.
                    textInput.TimeSets[timeSampleId].UsedSampleSize = listGraphs[0].TimeSets[timeSampleId].UsedSampleSize;
                    // When booked load exceeds what remains, the clock jumps to the next
                    // interval's start. Otherwise the skip is the first interval's length times
                    // Used/Remained. For example, with 3600 s, 40 used and 400 remaining, the skip
                    // is 360 s; with nothing used, it is 0.
                    if (textInput.TimeSets[timeSampleId].UsedSampleSize > textInput.TimeSets[timeSampleId].RemainedSampleSize)
                        timeToSkip = (textInput.TimeSets[timeSampleId + 1].timeFrom - curTime).TotalSeconds;
                    else
                        timeToSkip = (overallTime - startTime).TotalSeconds * textInput.TimeSets[timeSampleId].UsedSampleSize / textInput.TimeSets[timeSampleId].RemainedSampleSize;
                    // Skipped seconds pile up here and are later spent in 10-second steps on risk
                    // rolls.
                    sumRouteDuration += timeToSkip;


                    // There is one delay per weight, each in [0.5, 1.5). The same array object is
                    // given to this driver in every copy, so the copies compare with equal delays.
                    var delays = new double[textInput.Weights.Count];
                    for (var j = 0; j < textInput.Weights.Count; j++)
                    {
                        delays[j] = 0.5 + rand.NextDouble();
                    }

                    // Moves every unfinished driver of every copy through the window from curTime
                    // to curTime plus timeToSkip, before the clock itself moves.
                    foreach (var g in listGraphs)
                    {
                        foreach (var driver in g.ControlledDrivers)
                        {
                            // Finished drivers keep their FinalTime and are not moved again.
                            if (driver.FinalTime.HasValue) continue;
                            // Paths are stored from end to start: travel runs from the highest
                            // index down to 0. The walk resumes at the edge leaving CurPos, and
                            // First throws if no edge starts there.
                            var lastEdge = driver.CurPath.Path.Where(t => t.Vertice1 == driver.CurPos).First();
                            var lastEdgeIndex = driver.CurPath.Path.IndexOf(lastEdge);

                            // cost is measured in seconds from curTime. Starting at LastPointTime
                            // minus curTime counts the time already spent since the driver reached
                            // CurPos.
                            cost = (driver.LastPointTime - curTime).TotalSeconds; //лишь та часть дороги
                            double lastLegalCost = cost;
                            // Edges are costed one by one until the total reaches timeToSkip.
                            // lastLegalCost keeps the time at which the last entered edge began.
                            while (lastEdgeIndex >= 0 && cost < timeToSkip)
                            {
                                // The interval is looked up at the moment of entering the edge, so
                                // a path that crosses an interval boundary is priced with the
                                // later interval's data.
                                ts = g.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(cost) && t.timeTo > curTime.AddSeconds(cost));
                                timeSampleId = ts.Id;
                                lastLegalCost = cost;
                                cost += g.Weights[driver.CurPath.Path[lastEdgeIndex].RelatedWeightModel].costFromJW(timeSampleId, curTime.AddSeconds(cost), driver.SampleSize, driver.Method, driver.IsExtraPolite, ts.timeTo);
                                lastEdgeIndex--;
                            }

                            // An index of -1 means every edge finished inside the window.
                            // FinalTime is then curTime plus the full cost, and the whole current
                            // path is recorded as completed.
                            if (lastEdgeIndex == -1) //конечная финальная точка посчитана, но может попасть в следующий интервал?
                            {
                                driver.FinalTime = curTime.AddSeconds(cost);
                                driver.CompletedPath.AddRange(driver.CurPath.Path);
                            }
                            else
                            {
                                // The index goes back to the edge that crossed the window's end.
                                // For example, from cost -30 with edges of 20 s and 40 s and a 25
                                // s skip, cost goes -10 then 30. The driver is placed at the start
                                // of the 40 s edge, with LastPointTime at curTime minus 10 s.
                                lastEdgeIndex++;
                                if (cost > 0)
                                {
                                    driver.LastPointTime = curTime.AddSeconds(lastLegalCost);
                                    driver.CurPos = driver.CurPath.Path[lastEdgeIndex].Vertice1;
                                }
                            }
                        }
                    }


                    // The clock moves only after all copies have advanced their drivers over the
                    // same window.
                    curTime += TimeSpan.FromSeconds(timeToSkip);
                    ts = textInput.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime && t.timeTo > curTime);
                    timeSampleId = ts.Id;

                    // Rejection sampling: draws repeat until the value is no higher than the
                    // interval's MaxProb.
                    prob = rand.NextDouble();
                    while (prob > textInput.TimeSets[timeSampleId].MaxProb)
                    {
                        prob = rand.NextDouble();
                    }
                    // The start vertex is the first vertex of the first weight whose probability
                    // bounds for this interval match the draw. If no weight matches, First throws.
                    startNum = textInput.Weights.Where(w => w.CostByTime[timeSampleId].ProbabilityFrom >= prob && w.CostByTime[timeSampleId].ProbabilityTo < prob).First().EdgeModel.Vertice1.Id;
                    prob = rand.NextDouble();

                    // Setting endNum to startNum first makes the loop draw at least once, and it
                    // repeats until the end vertex differs from the start.
                    endNum = startNum;
                    do
                    {
                        do
                        {
                            prob = rand.NextDouble();
                        }
                        while (prob > textInput.TimeSets[timeSampleId].MaxProb);
                        endNum = textInput.Weights.Where(w => w.CostByTime[timeSampleId].ProbabilityFrom >= prob && w.CostByTime[timeSampleId].ProbabilityTo < prob).First().EdgeModel.Vertice2.Id;

                    } while (startNum == endNum);

                    // Each copy gets its own DriverInformation with the same endpoints, start time
                    // and delays, but a fresh GUID. With chances of 0, both rand.NextDouble() < 0
                    // checks are always false.
                    foreach (var g in listGraphs)
                    {
                        var driverInformation = new DriverInformation
                        {
                            BeginsAt = curTime,
                            LastPointTime = curTime,
                            StartPos = g.Vertices[startNum],
                            CurPos = g.Vertices[startNum],
                            FinalPos = g.Vertices[endNum],
                            IsAutonomus = rand.NextDouble() < g.Method.AutonomusChance,
                            IsExtraPolite = rand.NextDouble() < g.Method.ExtraPoliteChance,
                            DriverGuid = Guid.NewGuid(),
                            Method = g.Method.MethodType,
                            RiskAvoid = g.Method.RiskAvoid,
                            SampleSize = SampleSize,
                            CurPath = null,
                            DelayAtW = delays,
                            CompletedPath = new(),
                            AltPaths = new List<PathInfo>(),
                        };

                        // Candidate paths come back as (value, edge list) pairs. The edge lists
                        // use the same end-to-start order as above.
                        List<(double value, List<EdgeModel> minEdges)> alltypeShortest = ShortestPath.A_Star_Threshold(g, g.Vertices[startNum], g.Vertices[endNum], curTime, driverInformation, false);

                        using StreamWriter outputFile = new StreamWriter(Path.Combine($@".\Output{g.Method.Name}.txt"), true, Encoding.UTF8);

                        outputFile.WriteLine("From: " + String.Join(" x ", g.Vertices[startNum].Keys));
                        Console.WriteLine($"From: {startNum}");
                        outputFile.WriteLine("To: " + String.Join(" x ", g.Vertices[endNum].Keys));
                        Console.WriteLine($"To: {endNum}");
                        cost = 0;

                        // With no candidate, the driver is skipped for this copy and is never
                        // added to its ControlledDrivers.
                        if (!alltypeShortest.Any())
                        {
                            outputFile.WriteLine("NoPath");
                            continue;
                        }

                        // MethodType 1 takes the first candidate; MethodType 0 takes a uniformly
                        // random candidate.
                        var best = alltypeShortest.First();
                        if (driverInformation.Method == 0)
                        {
                            best = alltypeShortest.ElementAt(rand.Next(alltypeShortest.Count()));
                        }

                        driverInformation.CurPath = new PathInfo
                        {
                            PredictedTime = 0,
                            Path = best.minEdges
                        };
                        // Each candidate is priced by walking its edges in travel order. The best
                        // one's total becomes CurPath.PredictedTime, and every other candidate
                        // becomes an AltPaths entry with its own total.
                        foreach (var path in alltypeShortest)
                        {
                            cost = 0;
                            for (int event_index = path.minEdges.Count - 1; event_index >= 0; event_index--)
                            {
                                outputFile.WriteLine(path.minEdges[event_index].Name);
                                ts = g.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(cost) && t.timeTo > curTime.AddSeconds(cost));
                                timeSampleId = ts.Id;
                                cost += g.Weights[path.minEdges[event_index].RelatedWeightModel].costFromJW(timeSampleId, curTime.AddSeconds(cost), driverInformation.SampleSize, driverInformation.Method, driverInformation.IsExtraPolite, ts.timeTo);
                            }
                            outputFile.WriteLine($"Total cost: {cost}");
                            // The first console line shows the edge count and the second the
                            // priced cost, though both are labelled Total cost.
                            Console.WriteLine($"Total cost: {path.minEdges.Count}");
                            Console.WriteLine($"Total cost: {cost}");
                            for (int event_index3 = path.minEdges.Count - 1; event_index3 >= 0; event_index3--)
                            {
                                // Writes one row per edge, giving its start vertex as Y then X,
                                // from the first travelled edge to the last.
                                outputFile.WriteLine($"{event_index3},{path.minEdges[event_index3].Vertice1.coordinateY.ToString(provider)}, {path.minEdges[event_index3].Vertice1.coordinateX.ToString(provider)},triangle,,R,,,");
                            }

                            // best came from this same list, so comparing the value and the list
                            // reference finds its entry.
                            var (pathCost, pathEdges) = path;
                            var (bestCost, bestEdges) = best;
                            if (pathCost == bestCost && pathEdges == bestEdges)
                            {
                                driverInformation.CurPath.PredictedTime = cost;
                            }
                            else
                            {
                                driverInformation.AltPaths.Add(new PathInfo
                                {
                                    PredictedTime = cost,
                                    Path = path.minEdges
                                });
                            }

                        }
                        // Books the chosen path's load onto the copy's edges and intervals.
                        cost = 0;
                        // timeSampleId still holds the interval of the last edge priced above, so
                        // that interval's UsedSampleSize is cleared before booking starts.
                        g.TimeSets[timeSampleId].UsedSampleSize = 0;
                        // Each edge adds the driver's SampleSize to its entry interval and records
                        // the GUID. An edge that ends at or after its interval's end is booked
                        // into the next interval as well, and that interval's RemainedSampleSize
                        // drops. For example, three edges in the arrival interval raise
                        // UsedSampleSize by 12 and leave RemainedSampleSize unchanged.
                        for (int event_index2 = best.minEdges.Count - 1; event_index2 >= 0; event_index2--)
                        {
                            ts = g.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(cost) && t.timeTo > curTime.AddSeconds(cost));
                            timeSampleId = ts.Id;
                            cost += g.Weights[best.minEdges[event_index2].RelatedWeightModel].costFromJW(timeSampleId, curTime.AddSeconds(cost), driverInformation.SampleSize, driverInformation.Method, driverInformation.IsExtraPolite, ts.timeTo);
                            g.Weights[best.minEdges[event_index2].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize += driverInformation.SampleSize;
                            g.Weights[best.minEdges[event_index2].RelatedWeightModel].CostByTime[timeSampleId].DriversAtTimeIds.Add(driverInformation.DriverGuid);
                            if (curTime.AddSeconds(cost) >= ts.timeTo)
                            {
                                g.Weights[best.minEdges[event_index2].RelatedWeightModel].CostByTime[timeSampleId + 1].CurSampleSize += driverInformation.SampleSize;
                                g.Weights[best.minEdges[event_index2].RelatedWeightModel].CostByTime[timeSampleId + 1].DriversAtTimeIds.Add(driverInformation.DriverGuid);
                                g.TimeSets[timeSampleId + 1].RemainedSampleSize -= driverInformation.SampleSize;
                            }
                            g.TimeSets[ts.Id].UsedSampleSize += driverInformation.SampleSize;
                            if (timeSampleId != startTimeSampleId)
                            {
                                g.TimeSets[timeSampleId].RemainedSampleSize -= driverInformation.SampleSize;
                            }
                        }
                        g.ControlledDrivers.Add(driverInformation);

                        // Threshold rerouting runs only on copies with UseRenavigate, which among
                        // the three is only the first.
                        if (g.Method.UseRenavigate)
                        {
                            // Keys sort in ascending order, so reroutes run for the lowest
                            // JWThreshold/load ratio first, meaning the most overloaded edges.
                            // SortedList rejects duplicate keys, so a clash is nudged up by 0.001
                            // (0.5, then 0.501).
                            var renavigateToDo = new SortedList<double, RenavigateModel>();

                            cost = 0;
                            for (int event_index2 = best.minEdges.Count - 1; event_index2 >= 0; event_index2--)
                            {
                                ts = g.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(cost) && t.timeTo > curTime.AddSeconds(cost));
                                timeSampleId = ts.Id;
                                // This pass passes a sample size of 0 to costFromJW, so its timing
                                // can differ from the booking pass above.
                                cost += g.Weights[best.minEdges[event_index2].RelatedWeightModel].costFromJW(timeSampleId, curTime.AddSeconds(cost), 0, driverInformation.Method, driverInformation.IsExtraPolite, ts.timeTo);
                                if (g.Weights[best.minEdges[event_index2].RelatedWeightModel].JWThreshold != 0)
                                {
                                    double currProbability = g.Weights[best.minEdges[event_index2].RelatedWeightModel].JWThreshold / g.Weights[best.minEdges[event_index2].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize;
                                    while (renavigateToDo.ContainsKey(currProbability)) currProbability += 0.001;
                                    // Only loads above the threshold are queued, so queued ratios
                                    // are below 1 when the threshold is positive.
                                    if (g.Weights[best.minEdges[event_index2].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize > g.Weights[best.minEdges[event_index2].RelatedWeightModel].JWThreshold)
                                    {
                                        renavigateToDo.Add(currProbability, new RenavigateModel
                                        {
                                            W = g.Weights[best.minEdges[event_index2].RelatedWeightModel],
                                            TimeSampleId = timeSampleId
                                        });
                                    }
                                }
                                else
                                {
                                    // An edge without a threshold qualifies when its load exceeds
                                    // its baseline SampleSize by more than 10. It is keyed from 0
                                    // up, ahead of positive-ratio entries.
                                    if (g.Weights[best.minEdges[event_index2].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize > g.Weights[best.minEdges[event_index2].RelatedWeightModel].CostByTime[timeSampleId].SampleSize + 10)
                                    {
                                        double currProbability = 0.0;
                                        while (renavigateToDo.ContainsKey(currProbability)) currProbability += 0.001;
                                        renavigateToDo.Add(currProbability, new RenavigateModel
                                        {
                                            W = g.Weights[best.minEdges[event_index2].RelatedWeightModel],
                                            TimeSampleId = timeSampleId
                                        });
                                    }
                                }
                            }
                            // Each queued edge triggers one Renavigate over all of the copy's
                            // drivers, passing the new driver's GUID; THRen counts these calls.
                            foreach (var pair in renavigateToDo)
                            {
                                g.THRen++;
                                ShortestPath.Renavigate(g, pair.Value.W, pair.Value.TimeSampleId, curTime, g.ControlledDrivers, driverInformation.DriverGuid);
                            }
                        }
                    }

                    // Risk rolls use the interval that contains the advanced clock.
                    ts = textInput.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime && t.timeTo > curTime);
                    timeSampleId = ts.Id;

                    // Each full 10 s of saved skip time is one round of risk rolls over every edge
                    // of every copy. The check is strict: 35 gives three rounds and leaves 5, and
                    // 20 gives one round and leaves 10.
                    while (sumRouteDuration > 10)
                    {
                        sumRouteDuration -= 10;
                        foreach (var g in listGraphs)
                        {
                            foreach (var weight in g.Weights)
                            {
                                if (!weight.CostByTime[timeSampleId].RiskOccured)
                                {
                                    // The roll lies in [0, 100), so CalculateRisk works as a
                                    // percent chance. Each edge-interval records at most one risk,
                                    // stamped with curTime. RiskRen counts risks even on copies
                                    // that do not reroute for them.
                                    double currRisk = rand.NextDouble() * 100;
                                    if (currRisk < weight.CostByTime[timeSampleId].CalculateRisk(weight.SpeedLimit, weight.JWThreshold))
                                    {
                                        weight.CostByTime[timeSampleId].OccuredAt = curTime;
                                        weight.CostByTime[timeSampleId].RiskOccured = true;
                                        g.RiskRen++;
                                        if (g.Method.UseRenavigateRisk)
                                        {
                                            // Unlike threshold rerouting, no driver GUID is passed
                                            // here.
                                            ShortestPath.Renavigate(g, weight, timeSampleId, curTime, g.ControlledDrivers);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Per-run statistics for each copy. A light jam is a load above JWThreshold; a
                // hard jam is a load also above JWThreshold plus JWThresholdLength. Time until a
                // risk is counted in seconds from its interval's start.
                foreach (var g in listGraphs)
                {
                    int lightJam = 0;
                    int hardJam = 0;
                    long timeCounter = 0;
                    int i = 0;
                    foreach (var weight in g.Weights)
                    {
                        i = 0;
                        while (i < weight.CostByTime.Count)
                        {
                            if (weight.CostByTime[i].CurSampleSize > weight.JWThreshold)
                            {
                                lightJam++;
                                if (weight.CostByTime[i].CurSampleSize > weight.JWThreshold + weight.JWThresholdLength)
                                {
                                    hardJam++;
                                }
                            }
                            if (weight.CostByTime[i].RiskOccured)
                            {
                                // OccuredAt is always set together with RiskOccured, so .Value is
                                // present here.
                                timeCounter += (int)Math.Round((weight.CostByTime[i].OccuredAt - g.TimeSets[i].timeFrom).Value.TotalSeconds);
                            }
                            i++;
                        }
                    }
                    // The average uses integer division by at least 1: 700 s over 3 risks writes
                    // 233.
                    fileProgression.WriteLine($"Light TH\t{lightJam}\tHard TH\t{hardJam}\tRisks\t{g.RiskRen}\tavgTimeTillRik\t{timeCounter / Math.Max(g.RiskRen, 1)}");
                }
                fileProgression.Close();

                runNum++;

                // Without calibration, or after the last run, continue jumps to the loop
                // condition, which ends the loop without the reset below, so the final state is
                // kept for the report.
                if (!CalibrationMode || runNum == numRuns)
                {
                    continue;
                }

                // Calibration reset. Each interval's SampleSize becomes this run's load, and the
                // next load starts at 90% of it, or 95% for the first interval. For example, a
                // load of 40 gives SampleSize 40, a next load of 36, and 38 for the first
                // interval.
                foreach (var g in listGraphs)
                {
                    foreach (var weight in g.Weights)
                    {
                        // ToList forces the lambda to run; without it, the lazy Select would
                        // change nothing.
                        weight.CostByTime.Select(t =>
                        {
                            t.SampleSize = t.CurSampleSize;
                            t.RiskOccured = false;
                            t.CurSampleSize = t.SampleSize * 0.9;
                            if (t == weight.CostByTime.First()) t.CurSampleSize += t.SampleSize * 0.05;
                            t.DriversAtTimeIds.Clear();
                            return t;
                        }).ToList();
                    }

                    // Remaining capacity comes back from the template, and used load starts at 0
                    // again.
                    for (int i = 0; i < g.TimeSets.Count(); i++)
                    {
                        g.TimeSets[i].RemainedSampleSize = textInput.TimeSets[i].RemainedSampleSize;
                        g.TimeSets[i].UsedSampleSize = 0;
                    }

                    g.ControlledDrivers.Clear();

                    g.RiskRen = 0;
                    g.THRen = 0;
                }
                // Every run restarts at the first interval's start.
                curTime = startTime;
            }
            while (CalibrationMode && runNum < numRuns);

            using StreamWriter fileFinal = new StreamWriter(Path.Combine($@".\OutputFinal{guidCurr}.txt"), false, Encoding.UTF8);
            // Accumulators are indexed in the same order as listGraphs.
            double[] tryFirst = new double[listGraphs.Count()];
            double[] totalRen = new double[listGraphs.Count()];
            double[] tryThrFirst = new double[listGraphs.Count()];
            double[] totalThr = new double[listGraphs.Count()];
            double[] totalRiskAlt = new double[listGraphs.Count()];
            double[] totalThrAlt = new double[listGraphs.Count()];
            double[] totalRenAlt = new double[listGraphs.Count()];
            double[] totalRisk = new double[listGraphs.Count()];
            double[] totalThrCompleted = new double[listGraphs.Count()];
            double[] totalRenCompleted = new double[listGraphs.Count()];

            int bestAlone;

            double extraTimeAlone;
            double duraTimeAlone;


            // The i-th driver is read from every copy by the same index, which assumes that all
            // copies added their drivers in the same order.
            for (int i = 0; i < listGraphs.First().ControlledDrivers.Count(); i++)
            {
                var numG = 0;
                var driverInfoAlone = listGraphs.First().ControlledDrivers[i];

                duraTimeAlone = 0;
                extraTimeAlone = 0;
                bestAlone = 0;
                // These settings change the first copy's driver object itself. The inner loop then
                // reaches the same object and sets SampleSize to 0, so that value is the one it
                // finally keeps.
                driverInfoAlone.RiskAvoid = false;
                driverInfoAlone.SampleSize = 2;
                driverInfoAlone.IsAutonomus = true;

                if (driverInfoAlone.FinalTime != null)
                {
                    var bestPathAlone = ShortestPath.A_Star_Threshold(graph, driverInfoAlone.StartPos, driverInfoAlone.FinalPos, driverInfoAlone.BeginsAt, driverInfoAlone, false).First();
                    cost = 0;
                    
                    // Columns are index, price of the solo best path, actual duration, and
                    // cost, which is still 0 here.
                    fileFinal.Write($"{i}\t{bestPathAlone.price}\t{(driverInfoAlone.FinalTime.Value - driverInfoAlone.BeginsAt).TotalSeconds}\t{cost}\t");
                }

                // numG tracks the copy's position, so the totals line up with listGraphs.
                foreach (var g in listGraphs)
                {
                    var driverInfo = g.ControlledDrivers[i];
                    // Rerouting tries and successes are summed per copy across all drivers.
                    tryFirst[numG] += driverInfo.RiskRenavigateTry;
                    totalRen[numG] += driverInfo.RiskRenavigateSucess;
                    tryThrFirst[numG] += driverInfo.ThresRenavigateTry;
                    totalThr[numG] += driverInfo.ThresRenavigateSucess;

                    extraTimeAlone = 0;
                    duraTimeAlone = 0;
                    bestAlone = 0;
                    // Since IsAutonomus is set to true just here, the DelayAtW additions below
                    // never apply.
                    driverInfo.RiskAvoid = false;
                    driverInfo.SampleSize = 0;
                    driverInfo.IsAutonomus = true;

                    if (driverInfo.FinalTime != null)
                    {
                        // The driver is routed again alone on the copy's final loads and risks,
                        // from its original start time.
                        var curDrivetimeAlone = ShortestPath.A_Star_Threshold(g, driverInfo.StartPos, driverInfo.FinalPos, driverInfo.BeginsAt, driverInfo, false);
                        var bestPathAlone = curDrivetimeAlone.First();
                        cost = 0;

                        // Walks the solo path in travel order. It counts edges where a risk
                        // happened before the driver would enter, where the load is over the
                        // threshold, and where it is over the threshold plus length.
                        for (int event_index2 = bestPathAlone.path.Count - 1; event_index2 >= 0; event_index2--)
                        {
                            ts = g.TimeSets.FirstOrDefault(t => t.timeFrom <= driverInfo.BeginsAt.AddSeconds(cost) && t.timeTo > driverInfo.BeginsAt.AddSeconds(cost));
                            timeSampleId = ts.Id;
                            if (g.Weights[bestPathAlone.path[event_index2].RelatedWeightModel].CostByTime[timeSampleId].RiskOccured && g.Weights[bestPathAlone.path[event_index2].RelatedWeightModel].CostByTime[timeSampleId].OccuredAt < driverInfo.BeginsAt.AddSeconds(cost))
                                totalRiskAlt[numG]++;
                            if (g.Weights[bestPathAlone.path[event_index2].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize > g.Weights[bestPathAlone.path[event_index2].RelatedWeightModel].JWThreshold)
                            {
                                totalThrAlt[numG]++;
                                if (g.Weights[bestPathAlone.path[event_index2].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize > g.Weights[bestPathAlone.path[event_index2].RelatedWeightModel].JWThreshold + g.Weights[bestPathAlone.path[event_index2].RelatedWeightModel].JWThresholdLength)
                                {
                                    totalRenAlt[numG]++;
                                }
                            }
                            cost += g.Weights[bestPathAlone.path[event_index2].RelatedWeightModel].costFromJW(timeSampleId, driverInfo.BeginsAt.AddSeconds(cost), 0, driverInfo.Method, driverInfo.IsExtraPolite, ts.timeTo);
                            if (!driverInfo.IsAutonomus) cost += driverInfo.DelayAtW[bestPathAlone.path[event_index2].RelatedWeightModel];
                        }

                        cost = 0;
                        // The same counts are made on the path the driver actually completed,
                        // timed from BeginsAt.
                        for (int event_index = driverInfo.CompletedPath.Count - 1; event_index >= 0; event_index--)
                        {
                            ts = g.TimeSets.FirstOrDefault(t => t.timeFrom <= driverInfo.BeginsAt.AddSeconds(cost) && t.timeTo > driverInfo.BeginsAt.AddSeconds(cost));
                            timeSampleId = ts.Id;
                            if (g.Weights[driverInfo.CompletedPath[event_index].RelatedWeightModel].CostByTime[timeSampleId].RiskOccured && g.Weights[driverInfo.CompletedPath[event_index].RelatedWeightModel].CostByTime[timeSampleId].OccuredAt < driverInfo.BeginsAt.AddSeconds(cost))
                                totalRisk[numG]++;
                            if (g.Weights[driverInfo.CompletedPath[event_index].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize > g.Weights[driverInfo.CompletedPath[event_index].RelatedWeightModel].JWThreshold)
                            {
                                totalThrCompleted[numG]++;
                                if (g.Weights[driverInfo.CompletedPath[event_index].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize > g.Weights[driverInfo.CompletedPath[event_index].RelatedWeightModel].JWThreshold + g.Weights[driverInfo.CompletedPath[event_index].RelatedWeightModel].JWThresholdLength)
                                {
                                    totalRenCompleted[numG]++;
                                }
                            }
                            cost += g.Weights[driverInfo.CompletedPath[event_index].RelatedWeightModel].costFromJW(timeSampleId, driverInfo.BeginsAt.AddSeconds(cost), 0, driverInfo.Method, driverInfo.IsExtraPolite, ts.timeTo);
                            if (!driverInfo.IsAutonomus) cost += driverInfo.DelayAtW[driverInfo.CompletedPath[event_index].RelatedWeightModel];
                        }

                        
                        // Columns are index, price of the best path, actual duration, and
                        // re-priced cost of the completed path.
                        fileFinal.Write($"{i}\t{bestPathAlone.price}\t{(driverInfo.FinalTime.Value - driverInfo.BeginsAt).TotalSeconds}\t{cost}\t");

                        extraTimeAlone += bestPathAlone.price;
                        duraTimeAlone += (driverInfo.FinalTime.Value - driverInfo.BeginsAt).TotalSeconds;
                        bestAlone++;
                    }
                    numG++;
                }

                // Each row ends with the driver's start time from the first copy.
                fileFinal.Write($"{listGraphs.First().ControlledDrivers[i].BeginsAt.ToShortTimeString()}");
                fileFinal.WriteLine();
            }

            // Default jam counts use the baseline copy's SampleSize rather than its current load.
            var numAllJams = 0;
            var numHardJams = 0;
            foreach (var wei in graph.Weights)
            {
                for (int i = 0; i < wei.CostByTime.Count; i++)
                {
                    // The count stops at the first interval that starts after the final clock, so
                    // later, unsimulated intervals are left out.
                    if (graph.TimeSets[i].timeFrom > curTime)
                    {
                        break;
                    }
                    if (wei.CostByTime[i].SampleSize > wei.JWThreshold)
                    {
                        numAllJams++;
                        if (wei.CostByTime[i].SampleSize > wei.JWThreshold + wei.JWThresholdLength)
                        {
                            numHardJams++;
                        }
                    }
                }
            }
            fileFinal.WriteLine($"Light TH Def\t{numAllJams}\tHard TH Def\t{numHardJams}");

            // For each copy, jams and risk timing are counted from its final loads over the same
            // simulated intervals.
            foreach (var g in listGraphs)
            {
                var numAllJamsAvg = 0;
                var numHardJamsAvg = 0;
                long timeCountAllAvg = 0;
                var numConstrTime = 0;
                double sumCongestion = 0.0;
                foreach (var w in g.Weights)
                {
                    for (int i = 0; i < w.CostByTime.Count; i++)
                    {
                        if (textInput.TimeSets[i].timeFrom > curTime)
                        {
                            break;
                        }
                        sumCongestion += w.CostByTime[i].CurSampleSize - w.CostByTime[i].SampleSize;
                        if (w.CostByTime[i].CurSampleSize > w.CostByTime[i].SampleSize)
                        {
                            numConstrTime++;
                        }
                        if (w.CostByTime[i].CurSampleSize > w.JWThreshold)
                        {
                            numAllJamsAvg++;
                            if (w.CostByTime[i].CurSampleSize > w.JWThreshold + w.JWThresholdLength)
                            {
                                numHardJamsAvg++;
                            }
                        }
                        if (w.CostByTime[i].RiskOccured)
                        {
                            timeCountAllAvg += (int)Math.Round((w.CostByTime[i].OccuredAt - g.TimeSets[i].timeFrom).Value.TotalSeconds);
                        }
                    }
                }

                fileFinal.WriteLine($"Light TH\t{numAllJamsAvg}\tHard TH\t{numHardJamsAvg}\tavgTimeTillRik\t{timeCountAllAvg / Math.Max(g.RiskRen, 1)}");
            }
            // Two lines per copy. The first gives risk reroutes, risk tries and successes,
            // threshold reroutes, and threshold tries and successes. The second gives risk, jam
            // and hard-jam counts on solo paths versus completed paths.
            for (int i = 0; i < listGraphs.Count(); i++)
            {
                fileFinal.WriteLine($"{listGraphs.ElementAt(i).RiskRen}\t{tryFirst[i]}\t{totalRen[i]}\t{listGraphs.ElementAt(i).THRen}\t{tryThrFirst[i]}\t{totalThr[i]}");
                fileFinal.WriteLine($"{totalRiskAlt[i]}\t{totalRisk[i]}\t{totalThrAlt[i]}\t{totalThrCompleted[i]}\t{totalRenAlt[i]}\t{totalRenCompleted[i]}");
            }
            fileFinal.Close();
        }
    }
}
