/*
 * Tests the flights section against two transports and one route seeded before each test. One test
 * adds, edits and deletes a flight whose duration is over a day. The other tries adds that must
 * each write nothing.
 */
using static TransportMauiApp.Tests.AppUnderTest;

namespace TransportMauiApp.Tests;

public class FlightTests
{
    public FlightTests()
    {
        ClearData();
        // Runs after ClearData, so the seeded transports get ids 1 and 2 and the route gets id 1.
        // The pickers' items are matched by these prefixes.
        Sql("insert into transport (branch, model, license_plate_number) values ('Центр', 'ПАЗ', 'А123ВС'), ('Север', 'ЛиАЗ', 'В456ОР');" +
            "insert into route (route_name) values ('Москва — Тверь')");
    }

    [Fact]
    public async Task AddSaveAndDeleteKeepingADurationOfDays()
    {
        var page = await OpenSectionAsync("Рейсы");
        // Days come before the dot, so this is 26 hours.
        Entry(page, "Длительность HH:mm:ss").Text = "1.02:00:00";
        Pick(page, "Транспорт", "1:");
        Pick(page, "Маршрут", "1:");
        await PressAndReloadAsync(page, "Добавить");
        Assert.Equal(["1: 1.02:00:00, ПАЗ А123ВС, Москва — Тверь"], Rows(page));

        Select(page, 0);
        Assert.Equal("1.02:00:00", Entry(page, "Длительность HH:mm:ss").Text);
        Pick(page, "Транспорт", "2:");
        await PressAndReloadAsync(page, "Сохранить");
        Assert.Equal(["1: 1.02:00:00, ЛиАЗ В456ОР, Москва — Тверь"], Rows(page));
        // The stored interval is read back as a TimeSpan of 26 hours.
        Assert.Equal(TimeSpan.FromHours(26), Sql("select duration from transport_flight"));

        Select(page, 0);
        await PressAndReloadAsync(page, "Удалить");
        Assert.Contains("Рейсы: 0 записей", Texts(page));
    }

    [Fact]
    public async Task ZeroOrUnparsableDurationOrMissingRouteWritesNothing()
    {
        var page = await OpenSectionAsync("Рейсы");
        Pick(page, "Транспорт", "1:");
        // First attempt: zero duration, with no route picked yet.
        Entry(page, "Длительность HH:mm:ss").Text = "00:00:00";
        await PressAndSettleAsync(page, "Добавить");
        Pick(page, "Маршрут", "1:");
        // Second attempt: route picked, but the duration cannot be parsed.
        Entry(page, "Длительность HH:mm:ss").Text = "полтора часа";
        await PressAndSettleAsync(page, "Добавить");
        // Third attempt: valid duration, but the route is cleared.
        Picker(page, "Маршрут").SelectedItem = null;
        Entry(page, "Длительность HH:mm:ss").Text = "01:30:00";
        await PressAndSettleAsync(page, "Добавить");

        Assert.Equal(0L, Sql("select count(*) from transport_flight"));
    }
}
