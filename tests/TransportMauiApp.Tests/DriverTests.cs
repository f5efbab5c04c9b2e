/*
 * Tests the drivers section through its controls against the database. One test adds, edits and
 * deletes a driver and checks that a transport referring to that driver keeps its row. The other
 * checks that a blank or emptied name field writes nothing.
 */
using static TransportMauiApp.Tests.AppUnderTest;

namespace TransportMauiApp.Tests;

public class DriverTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts on truncated tables with
    /// identities restarted at 1.
    /// </summary>
    public DriverTests() => ClearData();

    [Fact]
    public async Task AddSelectSaveAndDeleteKeepingTheTransport()
    {
        var page = await OpenSectionAsync("Водители");
        Entry(page, "Имя").Text = "Иван";
        Entry(page, "Фамилия").Text = "Петров";
        // This value is padded with spaces; once the row is selected, the form must show it
        // trimmed.
        Entry(page, "Отчество").Text = " Сергеевич ";
        await PressAndReloadAsync(page, "Добавить");

        Assert.Contains("Водители: 1 запись", Texts(page));
        Assert.Equal(["1: Петров Иван Сергеевич"], Rows(page));

        Select(page, 0);
        Assert.Equal("Сергеевич", Entry(page, "Отчество").Text);
        Entry(page, "Имя").Text = "Пётр";
        await PressAndReloadAsync(page, "Сохранить");
        Assert.Equal(["1: Петров Пётр Сергеевич"], Rows(page));

        // The transport is inserted straight into the database and points at driver 1. The delete
        // must leave this transport with a null driver_id and not remove it.
        Sql("insert into transport (branch, model, license_plate_number, driver_id) values ('Центр', 'ПАЗ', 'А123ВС', 1)");
        Select(page, 0);
        await PressAndReloadAsync(page, "Удалить");

        Assert.Contains("Водители: 0 записей", Texts(page));
        Assert.Equal(1L, Sql("select count(*) from transport where driver_id is null"));
    }

    [Fact]
    public async Task BlankFieldWritesNothing()
    {
        var page = await OpenSectionAsync("Водители");
        Entry(page, "Имя").Text = "Иван";
        Entry(page, "Фамилия").Text = "Петров";
        // Only spaces count as blank, so this add must not write a row.
        Entry(page, "Отчество").Text = "  ";
        await PressAndSettleAsync(page, "Добавить");

        // The row is inserted directly. Pressing the section button rebuilds the list so the row
        // can be selected and its surname cleared.
        Sql("insert into driver (name, surname, patronimic) values ('Анна', 'Смирнова', 'Викторовна')");
        await PressAndReloadAsync(page, "Водители");
        Select(page, 0);
        Entry(page, "Фамилия").Text = "";
        await PressAndSettleAsync(page, "Сохранить");

        // Only the directly inserted driver remains, still with its surname.
        Assert.Equal("Смирнова", Sql("select string_agg(surname, ',') from driver"));
    }
}
