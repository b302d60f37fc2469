/*
 * Checks a window's traffic counts against DDoS limits and returns a text reason for the first
 * limit exceeded, or null when none is.
 */
namespace SelneVex.Services;

public static class DdosRules
{
    public static string? DetectBreach(int requestCount, int error4xxCount, int inFlight, SelneVex.Models.DdosSettings s)
    {
        if (inFlight > s.ConcurrentConnLimit) return $"concurrent connections {inFlight} > {s.ConcurrentConnLimit}";
        if (requestCount > s.RequestsPerWindow) return $"request rate {requestCount}/{s.WindowSeconds}s > {s.RequestsPerWindow}";
        // Needs at least 20 requests, so small samples never trip the ratio; e.g. 12 errors in 30
        // requests gives 0.4, a breach if the threshold is 0.3.
        if (requestCount >= 20 && (double)error4xxCount / requestCount > s.Error4xxRatioThreshold) return $"4xx ratio {(double)error4xxCount/requestCount:P0} > {s.Error4xxRatioThreshold:P0}";
        return null;
    }
}
