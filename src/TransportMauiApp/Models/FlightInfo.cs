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
        // Colons must be escaped in TimeSpan custom formats. hh shows only the hours within a day,
        // so 1.02:30:00 prints 02:30:00.
        return $"{FlightId}: {RouteName}, {Duration:hh\\:mm\\:ss}, {Model} {LicensePlateNumber}, {DriverFio}";
    }
}
