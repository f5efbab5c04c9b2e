/*
 * Tests rules that need no full workflow: the word form in section headings for a given count, the
 * role and rights that UserSession derives from its role name and id, and ids assigned after an
 * explicitly inserted id.
 */
using TransportMauiApp.Models;
using static TransportMauiApp.Tests.AppUnderTest;

namespace TransportMauiApp.Tests;

public class RuleTests
{
    public RuleTests() => ClearData();

    /// <summary>
    /// Counts 1 and 21 take запись, 2 takes записи, and 5 and 11 take записей.
    /// </summary>
    [Theory]
    [InlineData(1, "Водители: 1 запись")]
    [InlineData(2, "Водители: 2 записи")]
    [InlineData(5, "Водители: 5 записей")]
    [InlineData(11, "Водители: 11 записей")]
    [InlineData(21, "Водители: 21 запись")]
    public async Task SectionTitleTakesTheRecordWordOfItsCount(int count, string title)
    {
        // generate_series inserts count identical drivers, with the count passed as $1.
        Sql("insert into driver (name, surname, patronimic) select 'Иван', 'Петров', 'Сергеевич' from generate_series(1, $1)", count);
        var page = await LogInAsync("manager", "manager123");

        Assert.Contains(title, Texts(page));
    }

    /// <summary>
    /// Names with administrator or manager in either language give those roles. A blank name falls
    /// back to the id: 1 gives administrator, and 3 gives Диспетчер when named but Роль #3 when
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("Administrator", 5, "Администратор", true)]
    [InlineData("Главный администратор", 5, "Администратор", true)]
    [InlineData(" ", 1, "Администратор", true)]
    [InlineData("Manager", 2, "Менеджер", false)]
    [InlineData("старший менеджер", 2, "Менеджер", false)]
    [InlineData("Диспетчер", 3, "Диспетчер", false)]
    [InlineData("", 3, "Роль #3", false)]
    public void RoleNameGivesTheRoleAndItsRights(string roleName, int roleId, string displayRole, bool isAdministrator)
    {
        var session = new UserSession { RoleName = roleName, RoleId = roleId };

        Assert.Equal(displayRole, session.DisplayRole);
        Assert.Equal(isAdministrator, session.IsAdministrator);
    }

    [Fact]
    public async Task InsertAfterAnExplicitIdGetsANewId()
    {
        // The explicit id 5 bypasses the identity. The app's add must still get 6 and not collide.
        Sql("insert into route (route_id, route_name) values (5, 'Москва — Тверь')");
        var page = await OpenSectionAsync("Маршруты");
        Entry(page, "Название маршрута").Text = "Москва — Клин";
        await PressAndReloadAsync(page, "Добавить");

        Assert.Equal(["5: Москва — Тверь", "6: Москва — Клин"], Rows(page));
    }
}
