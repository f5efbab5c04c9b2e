/*
 * Holds a route's id and name, printed as text like "5: Center".
 */
namespace TransportMauiApp.Models;

public sealed class TransitRoute
{
    public int RouteId { get; set; }
    public string RouteName { get; set; } = string.Empty;

    public override string ToString()
    {
        return $"{RouteId}: {RouteName}";
    }
}
