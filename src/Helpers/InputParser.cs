using MagSimulator.Models;
using Newtonsoft.Json;

namespace MagSimulator.Helpers
{
    class InputParser
    {

        /// <summary>
        /// Reads a traffic-statistics GeoJSON file into a graph. Each feature with a geometry and
        /// segmentTimeResults is one directed segment from its first to its last coordinate; ends
        /// with equal coordinates share a vertex. Ids of vertices, edges, weights and time sets are
        /// their positions in the lists. Sample counts are totals over the days of the first time
        /// set, so they are reduced to one day before every weight is fitted.
        /// </summary>
        public void ParseGeojson(string path, out GraphModel graph)
        {
            var geoJson = JsonConvert.DeserializeObject<GeoJSON>(File.ReadAllText(path));
            graph = new GraphModel();

            var timeSets = geoJson.features.First(f => f.properties?.timeSets != null).properties.timeSets;
            foreach (var timeSet in timeSets)
            {
                // Only the first range of the first day is read: "HH:mm-HH:mm", where "24:00" is
                // the end of the day.
                var range = timeSet.dayToTimeRanges[0].timeRanges[0].Split('-');
                graph.TimeSets.Add(new TimeSet
                {
                    Id = graph.TimeSets.Count,
                    timeFrom = ParseTime(range[0]),
                    timeTo = ParseTime(range[1])
                });
            }

            foreach (var feature in geoJson.features.Where(f => f.geometry != null && f.properties?.segmentTimeResults != null))
            {
                var properties = feature.properties;
                var edge = new EdgeModel
                {
                    Id = graph.Edges.Count,
                    Name = properties.streetName,
                    Vertice1 = FindVertice(graph, feature.geometry.coordinates.First(), properties.streetName),
                    Vertice2 = FindVertice(graph, feature.geometry.coordinates.Last(), properties.streetName),
                    RelatedWeightModel = graph.Weights.Count
                };
                edge.Vertice1.RelatedEdgeModelsFrom.Add(edge.Id);
                edge.Vertice2.RelatedEdgeModelsTo.Add(edge.Id);

                // Cost is the seconds needed for the distance (m) at the speed limit (km/h).
                var weight = new WeightModel
                {
                    Id = graph.Weights.Count,
                    EdgeModel = edge,
                    Distance = properties.distance,
                    SpeedLimit = properties.speedLimit,
                    Cost = properties.distance / (properties.speedLimit / 3.6)
                };
                foreach (var timeSet in graph.TimeSets)
                {
                    // The export numbers its time sets from 1. A slot without a result keeps zeros.
                    var result = properties.segmentTimeResults.FirstOrDefault(r => r.timeSet == timeSet.Id + 1);
                    var costInfo = new CostInfo { TimeSetId = timeSet.Id };
                    if (result != null)
                    {
                        costInfo.AverageSpeed = result.averageSpeed;
                        costInfo.MedianSpeed = result.medianSpeed;
                        costInfo.SampleSize = result.sampleSize;
                        // An incident costs the slot's travel time once more.
                        costInfo.Cost = result.averageTravelTime;
                        costInfo.RiskPenalty = result.averageTravelTime;
                    }
                    weight.CostByTime.Add(costInfo);
                }
                graph.Edges.Add(edge);
                graph.Weights.Add(weight);
            }

            // Each weight holds the range (ProbabilityTo, ProbabilityFrom] of its share of the
            // slot's samples, so a draw in (0, MaxProb] picks a weight in proportion to its traffic.
            foreach (var timeSet in graph.TimeSets)
            {
                double total = graph.Weights.Sum(w => w.CostByTime[timeSet.Id].SampleSize);
                double before = 0;
                foreach (var weight in graph.Weights)
                {
                    weight.CostByTime[timeSet.Id].ProbabilityTo = before / total;
                    before += weight.CostByTime[timeSet.Id].SampleSize;
                    weight.CostByTime[timeSet.Id].ProbabilityFrom = before / total;
                    timeSet.MaxProb = weight.CostByTime[timeSet.Id].ProbabilityFrom;
                }
                timeSet.RemainedSampleSize = total;
            }

            graph.optimalSampleSize = graph.Weights.SelectMany(w => w.CostByTime).Average(c => c.SampleSize);
            graph.ReduceSampleTimes(timeSets[0].dayToTimeRanges.Count);

            var random = new Random();
            foreach (var weight in graph.Weights)
            {
                weight.JWFit(graph.optimalSampleSize, 0.01, 0.1, random);
            }
        }

        private static DateTime ParseTime(string time)
        {
            var parts = time.Split(':');
            return DateTime.Today.AddHours(int.Parse(parts[0])).AddMinutes(int.Parse(parts[1]));
        }

        /// <summary>
        /// Returns the vertex at these coordinates (longitude, latitude), adding it when there is
        /// none, and records the street name among the names meeting there.
        /// </summary>
        private static VerticeModel FindVertice(GraphModel graph, List<double> coordinates, string streetName)
        {
            var vertice = graph.Vertices.FirstOrDefault(v => v.coordinateX == coordinates[0] && v.coordinateY == coordinates[1]);
            if (vertice == null)
            {
                vertice = new VerticeModel { Id = graph.Vertices.Count, Keys = [], coordinateX = coordinates[0], coordinateY = coordinates[1] };
                graph.Vertices.Add(vertice);
            }
            if (!vertice.Keys.Contains(streetName)) vertice.Keys.Add(streetName);
            return vertice;
        }
    }
}
