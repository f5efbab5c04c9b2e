/*
 * Tests the transport section. One test adds a transport, assigns its driver through the database
 * procedure, clears the driver on save, and deletes the transport while keeping its flight. The
 * other checks which section wins when two section buttons are pressed while one is still loading.
 */
using static TransportMauiApp.Tests.AppUnderTest;

namespace TransportMauiApp.Tests;

public class TransportTests
{
    public TransportTests() => ClearData();

    [Fact]
    public async Task AddAssignThroughTheProcedureSaveAndDeleteKeepingTheFlight()
    {
        // After ClearData these drivers get ids 1 and 2, which the Водитель picker is matched by.
        Sql("insert into driver (name, surname, patronimic) values ('Иван', 'Петров', 'Сергеевич'), ('Анна', 'Смирнова', 'Викторовна')");
        var page = await OpenSectionAsync("Транспорт");
        Entry(page, "Филиал").Text = "Центр";
        Entry(page, "Модель").Text = "ПАЗ";
        Entry(page, "Госномер").Text = "А123ВС";
        Pick(page, "Водитель", "1:");
        await PressAndReloadAsync(page, "Добавить");
        Assert.Equal(["1: Центр ПАЗ, А123ВС, Петров Иван Сергеевич"], Rows(page));

        Select(page, 0);
        Pick(page, "Водитель", "2:");
        // The procedure button uses the selected transport and the driver picked above.
        await PressAndReloadAsync(page, "Назначить водителя процедурой");
        Assert.Equal(["1: Центр ПАЗ, А123ВС, Смирнова Анна Викторовна"], Rows(page));

        Select(page, 0);
        Entry(page, "Модель").Text = "ЛиАЗ";
        // Clearing the picker saves the transport with no driver. The row then reads водитель не
        // назначен.
        Picker(page, "Водитель").SelectedItem = null;
        await PressAndReloadAsync(page, "Сохранить");
        Assert.Equal(["1: Центр ЛиАЗ, А123ВС, водитель не назначен"], Rows(page));

        Sql("insert into transport_flight (duration, transport_id) values ('01:30:00', 1)");
        Select(page, 0);
        await PressAndReloadAsync(page, "Удалить");

        Assert.Contains("Транспорт: 0 записей", Texts(page));
        // The flight inserted for transport 1 survives the delete with a null transport_id.
        Assert.Equal(1L, Sql("select count(*) from transport_flight where transport_id is null"));
    }

    [Fact]
    public async Task OpenedWhileTheDriversStillLoadItShowsAlone()
    {
        // The drivers section is pressed again and Транспорт is pressed while it is still loading.
        // Only the transport section may end up shown, with no drivers heading.
        var page = await OpenSectionAsync("Водители");
        Press(page, "Водители");
        await PressAndSettleAsync(page, "Транспорт");
        await WaitForFormAsync(page);

        Assert.DoesNotContain(Texts(page), text => text.StartsWith("Водители: "));
        Assert.Contains("Транспорт: 0 записей", Texts(page));
    }
}
