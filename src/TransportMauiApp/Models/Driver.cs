/*
 * Holds a driver's name parts and formats them surname first.
 */
namespace TransportMauiApp.Models;

public sealed class Driver
{
    public int DriverId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Surname { get; set; } = string.Empty;
    public string Patronimic { get; set; } = string.Empty;

    /// <summary>
    /// Trim strips only the outer spaces, so a blank middle part leaves a double space, as in
    /// "Ivanov  P".
    /// </summary>
    public string FullName => $"{Surname} {Name} {Patronimic}".Trim();

    public override string ToString()
    {
        return $"{DriverId}: {FullName}";
    }
}
