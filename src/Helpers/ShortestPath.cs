/*
 * Finds routes through a time-dependent road graph and moves simulated drivers off a busy edge.
 * Each search uses a SortedList keyed by accumulated seconds as its priority queue. It keeps
 * per-vertex cost and parent-edge arrays indexed by vertex id, and rebuilds a route by following
 * parent edges back from the destination, so every returned edge list runs from destination to
 * start. Edge costs come from the weight's entry for the time set that holds the moment of travel,
 * so the active time set is looked up again as the simulated clock advances. Renavigate ranks
 * drivers listed on one weight, calls A_Star_Threshold for each chosen driver, and on success
 * moves that driver's sample size and id from the old route's time-set entries to the new route's.
 */
using MagSimulator.Models;

namespace MagSimulator.Helpers
{
    /// <summary>
    /// Holds only static methods; the only state they change is in the graph and driver objects
    /// passed to Renavigate.
    /// </summary>
    class ShortestPath
    {

        /// <summary>
        /// Pops the cheapest queued edge and prices edges with costByTime for the time set active
        /// at the popped key; edges whose cost is zero or less are never queued. The search ends
        /// when a popped edge starts at toModel. It returns null when curTime or a popped time lies
        /// in no time set, and an empty list when the queue empties first.
        /// </summary>
        public static List<EdgeModel> A_Star(GraphModel graphModel, VerticeModel fromModel, VerticeModel toModel, DateTime curTime)
        {

            List<EdgeModel> path = [];
            // Priority queue: the key is the arrival cost in seconds at the edge's Vertice2, and
            // the value is the edge; the smallest key comes first.
            SortedList<double, EdgeModel> visitedEdges = [];
            int n_nodes = graphModel.Vertices.Count;
            // Both arrays are indexed by vertex Id, so ids must run from 0 to Vertices.Count - 1.
            // parentEdge holds the Id of the edge that last improved each vertex, or -1.
            double[] distReal = new double[n_nodes];
            int[] parentEdge = new int[n_nodes];

            for (int i = 0; i < n_nodes; i++)//setar cada distância pra infinito
            {
                // int.MaxValue serves as infinity; reconstruction compares against it to detect an
                // unreached goal.
                distReal[i] = int.MaxValue;
                parentEdge[i] = -1;
            }

            // Time sets are half-open: timeFrom is inclusive and timeTo is exclusive.
            var curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime && t.timeTo > curTime);
            if (curTimeSet == null)
            {
                return null;
            }
            var timeSampleId = curTimeSet.Id;

            // The start's cost of 0 is what stops the reconstruction walk later.
            distReal[fromModel.Id] = 0;

            foreach (var weight in graphModel.Weights.Where(w => (w.EdgeModel.Vertice1.Id == fromModel.Id) && (w.costByTime(timeSampleId) > 0)))
            {
                // Keys are nudged by 0.0001 until free; e.g. two neighbours both at 30 s get keys
                // 30 and 30.0001.
                double realDist = distReal[weight.EdgeModel.Vertice1.Id] + weight.costByTime(timeSampleId);
                while (visitedEdges.ContainsKey(realDist)) realDist += 0.0001;
                visitedEdges.Add(realDist, weight.EdgeModel);
                parentEdge[weight.EdgeModel.Vertice2.Id] = weight.EdgeModel.Id;
                distReal[weight.EdgeModel.Vertice2.Id] = distReal[weight.EdgeModel.Vertice1.Id] + weight.costByTime(timeSampleId);
            }

            while (visitedEdges.Count > 0)
            {

                // FirstOrDefault on a SortedList yields the smallest key, which is the cheapest
                // queued edge.
                var cur = visitedEdges.FirstOrDefault();

                // Keys are seconds after curTime. When that moment leaves the current time set,
                // later costs come from the set that holds it; e.g. curTime 08:00 with key 900
                // looks up the set holding 08:15.
                if (curTime.AddSeconds(cur.Key) >= curTimeSet.timeTo || curTime.AddSeconds(cur.Key) < curTimeSet.timeFrom)
                {
                    curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(cur.Key) && t.timeTo > curTime.AddSeconds(cur.Key));
                    if (curTimeSet == null)
                    {
                        return null;
                    }
                    timeSampleId = curTimeSet.Id;
                }

                if (cur.Value.Vertice1.Id == toModel.Id)
                {
                    int aux = toModel.Id;
                    if (distReal[aux] == int.MaxValue)
                    {
                        return path;
                    }

                    // Walks back one parent edge at a time, moving to whichever end of the edge is
                    // not the current vertex, until it reaches the vertex with cost 0, the start.
                    while (distReal[aux] != 0)
                    {
                        path.Add(graphModel.Edges[parentEdge[aux]]);
                        aux = path.Last().Vertice1.Id == aux ? path.Last().Vertice2.Id : path.Last().Vertice1.Id;
                    }

                    return path;
                }

                // Relaxes the out-edges of the popped edge's end vertex at the current time set.
                foreach (var weight in graphModel.Weights.Where(w => (w.EdgeModel.Vertice1.Id == cur.Value.Vertice2.Id) && (w.costByTime(timeSampleId) > 0)))
                {

                    if (distReal[weight.EdgeModel.Vertice1.Id] + weight.costByTime(timeSampleId) < distReal[weight.EdgeModel.Vertice2.Id])
                    {
                        var cost = distReal[weight.EdgeModel.Vertice1.Id] + weight.costByTime(timeSampleId);

                        // Looks for a queued edge into the same vertex, compared by reference.
                        // When there is none, res holds a default pair with key 0, which fails the
                        // comparison below.
                        var res = visitedEdges.Where(t => t.Value.Vertice2 == weight.EdgeModel.Vertice2)?.FirstOrDefault();

                        // Both branches queue the new edge and record the improved cost; the older
                        // entry for the vertex is removed only when its key is larger than the new
                        // cost.
                        if (res != null && res.Value.Key > cost)
                        {
                            visitedEdges.Remove(res.Value.Key);

                            // SortedList rejects duplicate keys, so an equal cost is nudged up
                            // until the key is free.
                            while (visitedEdges.ContainsKey(cost)) cost += 0.0001;
                            visitedEdges.Add(cost, weight.EdgeModel);
                            parentEdge[weight.EdgeModel.Vertice2.Id] = weight.EdgeModel.Id;
                            distReal[weight.EdgeModel.Vertice2.Id] = distReal[weight.EdgeModel.Vertice1.Id] + weight.costByTime(timeSampleId);
                        }
                        else
                        {
                            while (visitedEdges.ContainsKey(cost)) cost += 0.0001;
                            visitedEdges.Add(cost, weight.EdgeModel);
                            parentEdge[weight.EdgeModel.Vertice2.Id] = weight.EdgeModel.Id;
                            distReal[weight.EdgeModel.Vertice2.Id] = distReal[weight.EdgeModel.Vertice1.Id] + weight.costByTime(timeSampleId);
                        }
                    }
                }
                // cur.Key stays in the list during relaxation, so any new entry with the same cost
                // was nudged past it, and this call removes only cur.
                visitedEdges.Remove(cur.Key);
            }

            return path;
        }

        /// <summary>
        /// Works like A_Star but with a fixed timeSampleId, pricing each edge with costFromJW at
        /// the moment it is entered (curTime plus seconds so far) and passing 10, 0, false and null
        /// for the remaining arguments. Edges are not filtered by cost, and the goal is reached
        /// when a popped edge ends at toModel. An empty list is returned if the queue empties
        /// first.
        /// </summary>
        public static List<EdgeModel> A_Star_DistanceMovement(GraphModel graphModel, VerticeModel fromModel, VerticeModel toModel, int timeSampleId, DateTime curTime)
        {

            List<EdgeModel> path = [];
            SortedList<double, EdgeModel> visitedEdges = [];
            int n_nodes = graphModel.Vertices.Count;
            double[] distReal = new double[n_nodes];
            int[] parentEdge = new int[n_nodes];
            for (int i = 0; i < n_nodes; i++)//setar cada distância pra infinito
            {
                distReal[i] = int.MaxValue;
                parentEdge[i] = -1;
            }

            distReal[fromModel.Id] = 0;

            foreach (var weight in graphModel.Weights.Where(w => w.EdgeModel.Vertice1.Id == fromModel.Id))//faz com todos os vizinhos do node inicial
            {
                // The edge is priced at curTime plus the cost already reached at its start vertex,
                // which is 0 for these seed edges.
                var realDist = distReal[weight.EdgeModel.Vertice1.Id] + weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[weight.EdgeModel.Vertice1.Id]), 10, 0, false, null);
                while (visitedEdges.ContainsKey(realDist)) realDist += 0.0001;
                visitedEdges.Add(realDist, weight.EdgeModel);
                parentEdge[weight.EdgeModel.Vertice2.Id] = weight.EdgeModel.Id;
                distReal[weight.EdgeModel.Vertice2.Id] = distReal[weight.EdgeModel.Vertice1.Id] + weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[weight.EdgeModel.Vertice1.Id]), 10, 0, false, null);//no lugar da distância vai ser pego o peso das vias em determinado horário
            }

            while (visitedEdges.Count > 0) //faz até não ter mais vértice a ser visitado
            {

                KeyValuePair<double, EdgeModel> cur = visitedEdges.FirstOrDefault();

                if (cur.Value.Vertice2.Id == toModel.Id)
                {
                    int aux = toModel.Id;
                    if (distReal[aux] == int.MaxValue)
                    {
                        return path;
                    }

                    while (distReal[aux] != 0)
                    {
                        path.Add(graphModel.Edges[parentEdge[aux]]);
                        aux = path.Last().Vertice1.Id == aux ? path.Last().Vertice2.Id : path.Last().Vertice1.Id;
                    }

                    return path;
                }

                foreach (var weight in graphModel.Weights.Where(w => w.EdgeModel.Vertice1.Id == cur.Value.Vertice2.Id))
                {

                    // Cost is computed again for the value below with the same arguments as in
                    // this test.
                    if (distReal[weight.EdgeModel.Vertice1.Id] + weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[weight.EdgeModel.Vertice1.Id]), 10, 0, false, null) < distReal[weight.EdgeModel.Vertice2.Id])
                    {
                        var cost = distReal[weight.EdgeModel.Vertice1.Id] + weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[weight.EdgeModel.Vertice1.Id]), 10, 0, false, null);

                        // As in A_Star, the older entry for the vertex is dropped only when its
                        // key exceeds the new cost, and the new edge is queued either way.
                        var res = visitedEdges.Where(t => t.Value.Vertice2 == weight.EdgeModel.Vertice2)?.FirstOrDefault();

                        if (res != null && res.Value.Key > cost)
                        {
                            visitedEdges.Remove(res.Value.Key);

                            while (visitedEdges.ContainsKey(cost)) cost += 0.0001;
                            visitedEdges.Add(cost, weight.EdgeModel);
                            parentEdge[weight.EdgeModel.Vertice2.Id] = weight.EdgeModel.Id;
                            distReal[weight.EdgeModel.Vertice2.Id] = distReal[weight.EdgeModel.Vertice1.Id] + weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[weight.EdgeModel.Vertice1.Id]), 10, 0, false, null);
                        }
                        else
                        {
                            while (visitedEdges.ContainsKey(cost)) cost += 0.0001;
                            visitedEdges.Add(cost, weight.EdgeModel);
                            parentEdge[weight.EdgeModel.Vertice2.Id] = weight.EdgeModel.Id;
                            distReal[weight.EdgeModel.Vertice2.Id] = distReal[weight.EdgeModel.Vertice1.Id] + weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[weight.EdgeModel.Vertice1.Id]), 10, 0, false, null);
                        }
                    }
                }
                visitedEdges.Remove(cur.Key);
            }

            return path;
        }

        /// <summary>
        /// Returns up to five routes as (travel seconds, edges), each edge list ordered from the
        /// destination back to the start. The first route sets a cost ceiling for the others,
        /// routes whose vertex sequence repeats an earlier one end the search, and null is returned
        /// when curTime falls in no time set. A popped arrival in no time set also ends the search.
        /// </summary>
        public static List<(double price, List<EdgeModel> path)> A_Star_Threshold(GraphModel graphModel, VerticeModel fromModel, VerticeModel toModel, DateTime curTime, DriverInformation di, bool renavigate = false)
        {

            // The queue is reused across rounds and cleared at the end of each one.
            SortedList<double, EdgeModel> visitedEdges = [];
            int n_nodes = graphModel.Vertices.Count;
            // Shared across rounds but reset to -1 at the start of each.
            int[] parentEdge = new int[n_nodes];
            // Also serves as the cursor of the reconstruction walk and is set back to toModel.Id
            // after it.
            var toModelId = toModel.Id;

            List<(double price, List<EdgeModel> path)> ret = [];

            // -1 means no route has been found yet; after the first route it holds the time limit
            // for the others.
            var bestCost = -1.0;
            var searching = true;
            // Each round runs a fresh search. Rounds after the first see earlier routes in ret and
            // scale edges into vertices those routes reach.
            while ((ret.Count < 5) && searching)
            {

                // dist is the search priority, which adds risk and scaling; distReal is travel
                // time in seconds. Driver delays are added to both.
                double[] dist = new double[n_nodes];
                double[] distReal = new double[n_nodes];
                for (int i = 0; i < n_nodes; i++)//setar cada distância pra infinito
                {
                    dist[i] = int.MaxValue;
                    distReal[i] = int.MaxValue;
                    parentEdge[i] = -1;
                }

                // Each round starts in the time set holding curTime, because curTimeSet is moved
                // forward as a search advances.
                var curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime && t.timeTo > curTime);
                if (curTimeSet == null)
                {
                    return null;
                }
                var timeSampleId = curTimeSet.Id;

                dist[fromModel.Id] = 0;
                distReal[fromModel.Id] = 0;


                foreach (var weight in graphModel.Weights.Where(w => w.EdgeModel.Vertice1.Id == fromModel.Id))
                {
                    double dist_aux = 0;
                    // With renavigate, edges already on the driver's current path are priced with
                    // sample size 0 instead of di.SampleSize; the other arguments are the same.
                    if (renavigate && di.CurPath.Path.Any(p => p.Id == weight.EdgeModel.Id))
                        dist_aux += weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[weight.EdgeModel.Vertice1.Id]), 0, di.Method, di.IsExtraPolite, curTimeSet.timeTo);
                    else
                        dist_aux += weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[weight.EdgeModel.Vertice1.Id]), di.SampleSize, di.Method, di.IsExtraPolite, curTimeSet.timeTo);

                    double distRealIter = dist_aux;

                    // Seed edges get no risk term, scaling or delay, so dist and distReal start
                    // out equal.
                    distRealIter += distReal[weight.EdgeModel.Vertice1.Id];

                    dist_aux += dist[weight.EdgeModel.Vertice1.Id];


                    while (visitedEdges.ContainsKey(dist_aux))
                    {
                        dist_aux += 0.0001;
                    }

                    visitedEdges.Add(dist_aux, weight.EdgeModel);
                    parentEdge[weight.EdgeModel.Vertice2.Id] = weight.EdgeModel.Id;
                    dist[weight.EdgeModel.Vertice2.Id] = dist_aux;
                    distReal[weight.EdgeModel.Vertice2.Id] = distRealIter;
                }

                var path = new List<EdgeModel>();
                while (visitedEdges.Count > 0) //faz até não ter mais vértice a ser visitado
                {

                    var cur = visitedEdges.FirstOrDefault();


                    // Once a limit exists, all rounds stop when the popped edge starts at a vertex
                    // reached later than the limit; e.g. a limit of 720 s stops at a vertex
                    // reached at 730 s.
                    if (bestCost != -1 && distReal[cur.Value.Vertice1.Id] > bestCost)
                    {
                        searching = false;
                        break;
                    }

                    // The next edges are priced at the time set holding the arrival time at the
                    // popped edge's end vertex.
                    curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(distReal[cur.Value.Vertice2.Id]) && t.timeTo > curTime.AddSeconds(distReal[cur.Value.Vertice2.Id]));
                    if (curTimeSet == null)
                    {
                        searching = false;
                        break;
                    }
                    timeSampleId = curTimeSet.Id;

                    foreach (var weight in graphModel.Weights.Where(w => w.EdgeModel.Vertice1.Id == cur.Value.Vertice2.Id))
                    {
                        double dist_aux = 0;
                        if (renavigate && di.CurPath.Path.Any(p => p.Id == weight.EdgeModel.Id))
                            dist_aux += weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[cur.Value.Vertice2.Id]), 0, di.Method, di.IsExtraPolite, curTimeSet.timeTo);
                        else
                            dist_aux += weight.costFromJW(timeSampleId, curTime.AddSeconds(distReal[cur.Value.Vertice2.Id]), di.SampleSize, di.Method, di.IsExtraPolite, curTimeSet.timeTo);

                        // Earlier routes with an edge ending at this edge's target; their highest
                        // price sets the scaling below.
                        var tOthers = ret.Where(p => p.path.Any(e => e.Vertice2.Id == weight.EdgeModel.Vertice2.Id)).ToList();
                        // Travel time is copied before risk and scaling are added, so those affect
                        // only the priority.
                        var distReal_aux = dist_aux;

                        // The penalty uses RiskPenalty from the weight's first time-set entry,
                        // whichever set is current.
                        if (di.RiskAvoid)
                        {
                            if (renavigate && di.CurPath.Path.Any(p => p.Id == weight.EdgeModel.Id))
                                dist_aux += weight.RiskCoeff(timeSampleId, 0) * weight.CostByTime[0].RiskPenalty;
                            else
                                dist_aux += weight.RiskCoeff(timeSampleId, di.SampleSize) * weight.CostByTime[0].RiskPenalty;
                        }

                        if (tOthers.Any())
                        {
                            // Only this edge's own cost is scaled, before the start vertex's dist
                            // is added. E.g. bestCost 720 and an earlier price of 600 give a
                            // factor of 1.2, so a 50 s edge counts as 60.
                            dist_aux *= (bestCost / tOthers.Max(p => p.price));
                        }


                        distReal_aux += distReal[weight.EdgeModel.Vertice1.Id];
                        dist_aux += dist[weight.EdgeModel.Vertice1.Id];

                        // For drivers who are not autonomous, this weight's delay is added to both
                        // the priority and the travel time.
                        if (!di.IsAutonomus)
                        {
                            dist_aux += di.DelayAtW[weight.Id];
                            distReal_aux += di.DelayAtW[weight.Id];
                        }

                        if (dist_aux < dist[weight.EdgeModel.Vertice2.Id])
                        {
                            // The first queued entry into the same vertex is dropped whatever its
                            // key, since the new priority beats the stored one.
                            if (visitedEdges.Any(t => t.Value.Vertice2 == weight.EdgeModel.Vertice2))
                            {
                                var queued = visitedEdges.First(t => t.Value.Vertice2 == weight.EdgeModel.Vertice2);
                                visitedEdges.Remove(queued.Key);
                            }

                            while (visitedEdges.ContainsKey(dist_aux))
                                dist_aux += 0.0001;

                            visitedEdges.Add(dist_aux, weight.EdgeModel);
                            parentEdge[weight.EdgeModel.Vertice2.Id] = weight.EdgeModel.Id;
                            dist[weight.EdgeModel.Vertice2.Id] = dist_aux;
                            distReal[weight.EdgeModel.Vertice2.Id] = distReal_aux;
                        }
                    }

                    visitedEdges.Remove(cur.Key);

                    // The round takes a route when the popped key is at least the destination's
                    // current priority, or when the queue is empty.
                    if ((cur.Key >= dist[toModelId]) || (visitedEdges.Any() == false))
                    {

                        if (distReal[toModelId] == int.MaxValue)
                        {
                            searching = false;
                            break;
                        }

                        // Follows parent edges from the destination, stepping to each edge's
                        // Vertice1, until it reaches a vertex with dist 0.
                        while (dist[toModelId] != 0)
                        {
                            path.Add(graphModel.Edges[parentEdge[toModelId]]);
                            if (path.Count > 500) return ret; // avoids loop with floating point sums
                            toModelId = path.Last().Vertice1.Id;
                        }

                        toModelId = toModel.Id;

                        if (bestCost == -1)
                        {
                            // Limit for later routes: the larger of a ratio and a fixed margin
                            // over the first travel time. E.g. 600 s with extraTimeCoeff 1.1 and
                            // extraTime 120 gives max(660, 720) = 720.
                            bestCost = double.Max(distReal[toModelId] * graphModel.extraTimeCoeff, distReal[toModelId] + graphModel.extraTime);

                            // The first route's price is its distReal, so it includes any driver
                            // delays.
                            ret.Add((distReal[toModelId], path));
                        }
                        else
                        {

                            // cond holds the indexes of earlier routes that still match the new
                            // route position by position.
                            List<int> cond = [];

                            for (int i = 0; i < ret.Count; i++)
                            {
                                cond.Add(i);
                            }

                            int j = 0;
                            List<int> toRemove = [];

                            // Compares Vertice1 ids at every index except the last and drops each
                            // earlier route that differs. A route left in cond matches at every
                            // compared index.
                            while (cond.Any() && j < path.Count - 1)
                            {
                                foreach (var i in cond)
                                {
                                    if (ret[i].path[j].Vertice1.Id != path[j].Vertice1.Id)
                                    {
                                        toRemove.Add(i);
                                    }
                                }
                                foreach (var i in toRemove)
                                    cond.Remove(i);
                                toRemove.Clear();
                                j++;
                            }

                            if (cond.Any())
                            {
                                searching = false;
                                break;
                            }

                            // Prices of later routes are re-summed from plain edge costs, walking
                            // from the start (highest index) forward, each edge at the time set it
                            // is entered in, without risk, scaling or delay.
                            double realTimeValue = 0;

                            curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(realTimeValue) && t.timeTo > curTime.AddSeconds(realTimeValue));
                            timeSampleId = curTimeSet.Id;

                            for (int i = path.Count - 1; i >= 0; i--)
                            {
                                curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(realTimeValue) && t.timeTo > curTime.AddSeconds(realTimeValue));
                                timeSampleId = curTimeSet.Id;
                                // The weight is found by matching its Id to the edge's
                                // RelatedWeightModel.
                                var w = graphModel.Weights.First(w => w.Id == path[i].RelatedWeightModel);

                                if (renavigate && di.CurPath.Path.Any(p => p.Id == w.EdgeModel.Id))
                                    realTimeValue += w.costFromJW(timeSampleId, curTime.AddSeconds(realTimeValue), 0, di.Method, di.IsExtraPolite, curTimeSet.timeTo);
                                else
                                    realTimeValue += w.costFromJW(timeSampleId, curTime.AddSeconds(realTimeValue), di.SampleSize, di.Method, di.IsExtraPolite, curTimeSet.timeTo);

                            }
                            ret.Add((realTimeValue, path));
                        }

                        // One route per round; the outer loop then clears the queue and searches
                        // again.
                        break;
                    }
                }

                visitedEdges.Clear();
            }

            return ret;
        }

        /// <summary>
        /// Reroutes up to three drivers listed on weight w at timeSampleId away from w's edge.
        /// Candidates are unfinished drivers whose current path contains that edge and who reach it
        /// in that same time set. They are ranked by a score, and the ten lowest scores are tried
        /// in order. A driver matching curDriverGuid is excluded, and passing curDriverGuid
        /// switches the counters from the Risk ones to the Thres ones.
        /// </summary>
        public static void Renavigate(GraphModel graphModel, WeightModel w, int timeSampleId, DateTime curTime, List<DriverInformation> allDrivers, Guid? curDriverGuid = null)
        {
            SortedList<double, DriverInformation> sortedDrivers = new();
            TimeSet curTimeSet = null;
            double cost = 0;
            int reachedTimeSampleId;

            foreach (var driverGuid in w.CostByTime[timeSampleId].DriversAtTimeIds)
            {

                // First throws if a listed id has no driver in allDrivers.
                var driver = allDrivers.First(t => t.DriverGuid == driverGuid);

                if (driver.FinalTime == null && ((!curDriverGuid.HasValue) || (driver.DriverGuid != curDriverGuid.Value)))
                {

                    // w's edge is matched by reference.
                    var w_in_path = driver.CurPath.Path.Where(t => t == w.EdgeModel).FirstOrDefault();
                    if (w_in_path == null)
                    {
                        continue;
                    }
                    // Travel time starts at the driver's last point, counted in seconds after
                    // curTime.
                    cost = (driver.LastPointTime - curTime).TotalSeconds;

                    // The driver's current edge is the one that starts at CurPos.
                    var firstW_in_path = driver.CurPath.Path.Where(t => t.Vertice1 == driver.CurPos).First();

                    int firstW_in_path_i = driver.CurPath.Path.IndexOf(firstW_in_path);

                    int w_in_path_i = driver.CurPath.Path.IndexOf(w_in_path);

                    reachedTimeSampleId = 0;
                    // Paths are stored destination-first, so decreasing the index walks forward
                    // from the driver's position toward w. Travel time, each edge at the time set it
                    // is entered in, is added until w is reached or the time set passes
                    // timeSampleId. reachedTimeSampleId is then the time set in which w is reached.
                    while (firstW_in_path_i > w_in_path_i && reachedTimeSampleId <= timeSampleId)
                    {
                        curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(cost) && t.timeTo > curTime.AddSeconds(cost));
                        reachedTimeSampleId = curTimeSet.Id;
                        // Weights is indexed directly by RelatedWeightModel here, which relies on
                        // each weight's position matching its id.
                        cost += graphModel.Weights[driver.CurPath.Path[firstW_in_path_i].RelatedWeightModel].costFromJW(reachedTimeSampleId, curTime.AddSeconds(cost), 0, driver.Method, driver.IsExtraPolite, curTimeSet.timeTo);
                        firstW_in_path_i--;
                    }
                    // The time set at the final cost decides; a driver who reaches w in a
                    // different set is skipped.
                    reachedTimeSampleId = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= curTime.AddSeconds(cost) && t.timeTo > curTime.AddSeconds(cost)).Id;


                    if (reachedTimeSampleId != timeSampleId)
                        continue;

                    // Later arrival gives a lower score: 600 minus the seconds until w, or 100
                    // past 500 s. E.g. 200 s gives 400, times 4 for a non-autonomous driver gives
                    // 1600, and the division below brings that to 160.
                    var risk = cost > 500 ? 100 : (600 - cost);

                    risk *= driver.IsAutonomus ? 1 : 4;

                    // The score is divided by 10 when some alternative path has no edge starting
                    // at w's start vertex.
                    if (driver.AltPaths.Any(alt => !alt.Path.Any(e => e.Vertice1 == w.EdgeModel.Vertice1)))
                        risk /= 10;
                    while (sortedDrivers.ContainsKey(risk)) risk += 0.0001;
                    sortedDrivers.Add(risk, driver);
                }
            }

            var rerouted = 0;
            // SortedList keeps keys in ascending order, so these are the ten lowest scores.
            var candidates = sortedDrivers.Take(10).ToList();
            while (rerouted < 3 && candidates.Any())
            {


                var driverP = candidates.First();
                if (!curDriverGuid.HasValue)
                    driverP.Value.RiskRenavigateTry++;
                else
                    driverP.Value.ThresRenavigateTry++;

                // Searches from the driver's position at LastPointTime with renavigate true, so
                // edges already on the driver's path are priced at sample size 0.
                var routes = A_Star_Threshold(graphModel, driverP.Value.CurPos, driverP.Value.FinalPos, driverP.Value.LastPointTime, driverP.Value, true);

                // An empty route list yields a default tuple whose path is null, so path is null
                // in that case as well as for a null result.
                var path = routes?.FirstOrDefault().path;

                // Only a best route that avoids w counts as a success and changes any state; a
                // search that found no route changes nothing.
                if (path != null && !path.Any(p => p == w.EdgeModel))
                {
                    if (!curDriverGuid.HasValue)
                        driverP.Value.RiskRenavigateSucess++;
                    else
                        driverP.Value.ThresRenavigateSucess++;

                    // Walks the old path from its start (highest index) and removes the driver's
                    // sample size and id from each edge's entry for the time set it is entered in,
                    // and from the next set when the exit time reaches timeTo. The edge starting
                    // at CurPos keeps them. timeSampleId is overwritten from here on.
                    cost = 0;
                    for (int i = driverP.Value.CurPath.Path.Count - 1; i >= 0; i--)
                    {
                        curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= driverP.Value.LastPointTime.AddSeconds(cost) && t.timeTo > driverP.Value.LastPointTime.AddSeconds(cost));
                        timeSampleId = curTimeSet.Id;
                        cost += graphModel.Weights[driverP.Value.CurPath.Path[i].RelatedWeightModel].costFromJW(timeSampleId, driverP.Value.LastPointTime.AddSeconds(cost), 0, driverP.Value.Method, driverP.Value.IsExtraPolite, curTimeSet.timeTo);

                        if (driverP.Value.CurPos != driverP.Value.CurPath.Path[i].Vertice1)
                        {
                            graphModel.Weights[driverP.Value.CurPath.Path[i].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize -= driverP.Value.SampleSize;
                            graphModel.Weights[driverP.Value.CurPath.Path[i].RelatedWeightModel].CostByTime[timeSampleId].DriversAtTimeIds.Remove(driverP.Value.DriverGuid);
                            if (driverP.Value.LastPointTime.AddSeconds(cost) >= curTimeSet.timeTo)
                            {
                                graphModel.Weights[driverP.Value.CurPath.Path[i].RelatedWeightModel].CostByTime[timeSampleId + 1].CurSampleSize -= driverP.Value.SampleSize;
                                graphModel.Weights[driverP.Value.CurPath.Path[i].RelatedWeightModel].CostByTime[timeSampleId + 1].DriversAtTimeIds.Remove(driverP.Value.DriverGuid);
                            }
                        }

                    }


                    // The first route becomes the current path.
                    var newPath = routes.First();

                    // The whole old path, current edge included, is appended to CompletedPath.
                    driverP.Value.CompletedPath.AddRange(driverP.Value.CurPath.Path);

                    driverP.Value.CurPath = new PathInfo
                    {
                        PredictedTime = 0,
                        Path = newPath.path
                    };

                    driverP.Value.AltPaths = [];
                    // Every route is re-costed with the driver's sample size. The route equal to
                    // newPath in cost and list reference sets the current path's predicted time,
                    // and the others become alternatives.
                    foreach (var alt in routes)
                    {
                        cost = 0;
                        for (int i = alt.path.Count - 1; i >= 0; i--)
                        {
                            curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= driverP.Value.LastPointTime.AddSeconds(cost) && t.timeTo > driverP.Value.LastPointTime.AddSeconds(cost));
                            timeSampleId = curTimeSet.Id;
                            cost += graphModel.Weights[alt.path[i].RelatedWeightModel].costFromJW(timeSampleId, driverP.Value.LastPointTime.AddSeconds(cost), driverP.Value.SampleSize, driverP.Value.Method, driverP.Value.IsExtraPolite, curTimeSet.timeTo);
                        }

                        var (altCost, altPath) = alt;
                        var (newCost, newPathEdges) = newPath;
                        if (altCost == newCost && altPath == newPathEdges)//path is the new path
                        {
                            driverP.Value.CurPath.PredictedTime = cost;
                        }
                        else
                        {
                            driverP.Value.AltPaths.Add(new PathInfo
                            {
                                PredictedTime = cost,
                                Path = alt.path
                            });
                        }

                    }
                    cost = 0;
                    // Registers the driver on the new path's edges in the same way the old ones
                    // were cleared, this time including the first edge.
                    for (int i = newPath.path.Count - 1; i >= 0; i--)
                    {
                        curTimeSet = graphModel.TimeSets.FirstOrDefault(t => t.timeFrom <= driverP.Value.LastPointTime.AddSeconds(cost) && t.timeTo > driverP.Value.LastPointTime.AddSeconds(cost));
                        timeSampleId = curTimeSet.Id;
                        cost += graphModel.Weights[newPath.path[i].RelatedWeightModel].costFromJW(timeSampleId, driverP.Value.LastPointTime.AddSeconds(cost), driverP.Value.SampleSize, driverP.Value.Method, driverP.Value.IsExtraPolite, curTimeSet.timeTo);
                        graphModel.Weights[newPath.path[i].RelatedWeightModel].CostByTime[timeSampleId].CurSampleSize += driverP.Value.SampleSize;
                        graphModel.Weights[newPath.path[i].RelatedWeightModel].CostByTime[timeSampleId].DriversAtTimeIds.Add(driverP.Value.DriverGuid);
                        if (driverP.Value.LastPointTime.AddSeconds(cost) >= curTimeSet.timeTo)
                        {
                            // After the assignment above, CurPath.Path is the same list as
                            // newPath.path, so this indexes the same edge.
                            graphModel.Weights[driverP.Value.CurPath.Path[i].RelatedWeightModel].CostByTime[timeSampleId + 1].CurSampleSize += driverP.Value.SampleSize;
                            graphModel.Weights[driverP.Value.CurPath.Path[i].RelatedWeightModel].CostByTime[timeSampleId + 1].DriversAtTimeIds.Add(driverP.Value.DriverGuid);
                        }
                    }

                    // Only successful reroutes count toward the limit of three; every tried driver
                    // is removed from candidates.
                    rerouted++;
                }

                candidates.Remove(driverP);
            }
        }
    }
}
