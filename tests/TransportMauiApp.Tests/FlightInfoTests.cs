/*
 * Tests the flight information section, which lists all flights and can be narrowed to one route
 * by the filter button. The expected rows show how a flight with no transport and a duration over
 * a day are printed.
 */
using static TransportMauiApp.Tests.AppUnderTest;

namespace TransportMauiApp.Tests;

public class FlightInfoTests
{
    public FlightInfoTests() => ClearData();

    [Fact]
    public async Task ListsTheViewAndFiltersByTheRouteThroughTheFunction()
    {
        // Route 2 gets two flights. The second has no transport and lasts 26 hours.
        Sql("insert into driver (name, surname, patronimic) values ('Иван', 'Петров', 'Сергеевич');" +
            "insert into transport (branch, model, license_plate_number, driver_id) values ('Центр', 'ПАЗ', 'А123ВС', 1);" +
            "insert into route (route_name) values ('Москва — Тверь'), ('Москва — Клин');" +
            "insert into transport_flight (duration, transport_id, route_id) values ('01:30:00', 1, 1), ('00:45:00', 1, 2), ('1 day 02:00:00', null, 2)");
        var page = await OpenSectionAsync("Информация о рейсах");
        Assert.Contains("Информация о рейсах: 3 записи", Texts(page));
        Assert.Equal(3, Rows(page).Count);

        // No route is picked yet, so the filter button must leave all three rows.
        await PressAndSettleAsync(page, "По выбранному маршруту");
        Assert.Equal(3, Rows(page).Count);

        Pick(page, "Фильтр по маршруту", "2:");
        Press(page, "По выбранному маршруту");
        await WaitUntilAsync(() => Rows(page).Count == 2, "the route's flights");
        // The day-long duration prints as 1.02:00:00. The flight with no transport has empty
        // model, plate and driver parts.
        Assert.Equal(["2: Москва — Клин, 00:45:00, ПАЗ А123ВС, Петров Иван Сергеевич", "3: Москва — Клин, 1.02:00:00,  , "], Rows(page));

        Press(page, "Все рейсы");
        await WaitUntilAsync(() => Rows(page).Count == 3, "all flights");
        Assert.StartsWith("1: Москва — Тверь, 01:30:00, ПАЗ А123ВС, Петров Иван Сергеевич", Rows(page)[0]);
    }
}
