/*
 * Field-only classes shaped like a GeoJSON feature collection of road segments. Each feature pairs
 * a geometry of coordinate lists with properties holding segment metadata, per-time-set speed and
 * travel-time results, and the time sets those results refer to.
 */
using System.Collections.Generic;

namespace MagSimulator.Models;

class GeoJSON
{
    public List<Features> features;
}

class Features
{
    public Geometry geometry;
    public Properties properties;
}

class Geometry
{
    /// <summary>
    /// Each inner list holds the numbers of one position along the segment.
    /// </summary>
    public List<List<double>> coordinates;
}

class Properties
{
    public double distance;
    public int frc;
    public string newSegmentId;
    public long segmentId;
    public string creationTime;
    public string jobName;
    public List<string> mapsVersions;
    public string networkName;
    public string probeSource;
    public List<SegmentTimeResults> segmentTimeResults;
    public int speedLimit;
    public string streetName;
    public List<TimeSets> timeSets;
    public UserPreference userPreference;
    public string zoneId;
}

class SegmentTimeResults
{
    public double averageSpeed;
    public double averageTravelTime;
    public int dateRange;
    public double harmonicAverageSpeed;
    public double medianSpeed;
    public double medianTravelTime;
    public int sampleSize;
    public List<int> speedPercentiles;
    public double standardDeviationSpeed;
    public int timeSet;
    public double travelTimeRatio;
    public double travelTimeStandardDeviation;
    public string name;
}

class TimeSets
{
    public List<DayToTimeRanges> dayToTimeRanges;
    public string name;
}

class DayToTimeRanges
{
    public string dayOfWeek;
    /// <summary>
    /// Time ranges are kept as raw strings, and nothing here parses them.
    /// </summary>
    public string[] timeRanges;
}

class UserPreference
{
    public string distanceUnit;
    public string includedSpeedLimits;
}
