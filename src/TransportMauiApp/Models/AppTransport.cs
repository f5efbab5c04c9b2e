/*
 * Holds one vehicle record with its optional driver, and formats it as a one-line text label.
 */
namespace TransportMauiApp.Models;

public sealed class AppTransport
{
    public int TransportId { get; set; }
    public string Branch { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string LicensePlateNumber { get; set; } = string.Empty;
    public string DriverFullName { get; set; } = string.Empty;
    public int? DriverId { get; set; }

    public override string ToString()
    {
        // Only the name is checked, not DriverId, so a blank name prints the "no driver assigned"
        // placeholder even when an id is set.
        var driver = string.IsNullOrWhiteSpace(DriverFullName) ? "водитель не назначен" : DriverFullName;
        return $"{TransportId}: {Branch} {Model}, {LicensePlateNumber}, {driver}";
    }
}
