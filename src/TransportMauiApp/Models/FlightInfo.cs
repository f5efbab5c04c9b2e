namespace TransportMauiApp.Models;

public sealed class FlightInfo
{
    public int FlightId { get; set; }
    public string RouteName { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public string Model { get; set; } = string.Empty;
    public string LicensePlateNumber { get; set; } = string.Empty;
    public string DriverFio { get; set; } = string.Empty;

    public override string ToString()
    {
        // The constant format "c" keeps the days: 02:30:00 under a day, 1.02:30:00 past one.
        return $"{FlightId}: {RouteName}, {Duration:c}, {Model} {LicensePlateNumber}, {DriverFio}";
    }
}
