/*
 * Tests adding, renaming and deleting a route through the routes section. Deleting must keep the
 * flights and points that referred to the route, with their route cleared.
 */
using static TransportMauiApp.Tests.AppUnderTest;

namespace TransportMauiApp.Tests;

public class RouteTests
{
    public RouteTests() => ClearData();

    [Fact]
    public async Task AddSaveAndDeleteKeepingFlightsAndPoints()
    {
        var page = await OpenSectionAsync("Маршруты");
        Entry(page, "Название маршрута").Text = "Москва — Тверь";
        await PressAndReloadAsync(page, "Добавить");
        Assert.Equal(["1: Москва — Тверь"], Rows(page));

        Select(page, 0);
        Entry(page, "Название маршрута").Text = "Москва — Клин";
        await PressAndReloadAsync(page, "Сохранить");
        Assert.Equal(["1: Москва — Клин"], Rows(page));

        // Both rows refer to route 1 and are inserted directly.
        Sql("insert into transport_flight (duration, route_id) values ('01:30:00', 1); insert into route_point (route_id) values (1)");
        Select(page, 0);
        await PressAndReloadAsync(page, "Удалить");

        Assert.Contains("Маршруты: 0 записей", Texts(page));
        // One orphaned flight plus one orphaned point gives 2.
        Assert.Equal(2L, Sql("select (select count(*) from transport_flight where route_id is null) + (select count(*) from route_point where route_id is null)"));
    }
}
