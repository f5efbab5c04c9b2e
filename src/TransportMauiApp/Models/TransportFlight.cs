/*
 * Holds one trip's duration and optional links to a vehicle and a route, with their display names
 * kept alongside.
 */
namespace TransportMauiApp.Models;

public sealed class TransportFlight
{
    public int FlightId { get; set; }
    public TimeSpan Duration { get; set; }
    public int? TransportId { get; set; }
    public string TransportName { get; set; } = string.Empty;
    public int? RouteId { get; set; }
    public string RouteName { get; set; } = string.Empty;

    public override string ToString()
    {
        // The "c" format keeps days, as in 1.02:30:00, and the ids are not printed.
        return $"{FlightId}: {Duration:c}, {TransportName}, {RouteName}";
    }
}
