/*
 * Tests the login form and what each role sees afterwards. It covers trimming of the login, wrong
 * or non-bcrypt passwords, an unreachable database, logging out, and the manager's read-only view.
 * Logins are submitted through the page's own controls. The tests wait on label text because the
 * handlers finish on pool threads.
 */
using static TransportMauiApp.Tests.AppUnderTest;

namespace TransportMauiApp.Tests;

public class LoginTests
{
    public LoginTests() => ClearData();

    [Fact]
    public void StartShowsTheLoginForm()
    {
        var page = Start();

        Assert.IsType<MainPage>(page);
        // The Primary resource must be found in the current application's resources after start.
        Assert.True(Application.Current!.Resources.TryGetValue("Primary", out _));
        Assert.Equal("Учет транспорта", page.Title);
        Assert.Contains("Авторизация", Texts(page));
        Assert.NotNull(Entry(page, "Логин"));
        Assert.True(Entry(page, "Пароль").IsPassword);
        Assert.Contains(Views(page).OfType<Button>(), button => button.Text == "Войти");
    }

    [Fact]
    public async Task AdministratorGetsFullAccessWithTheLoginTrimmed()
    {
        // The spaces around the login must be trimmed before the lookup, since the status line
        // shows plain admin.
        var page = await LogInAsync("  admin ", "admin123");

        Assert.Contains("Пользователь: admin | Роль: Администратор | Режим: полный доступ", Texts(page));
        Assert.Contains("Водители: 0 записей", Texts(page));
    }

    [Fact]
    public async Task WrongPasswordShowsTheMessageAndNoWorkspace()
    {
        var page = Start();
        Submit(page, "admin", "admin124");

        await WaitForTextAsync(page, "Неверный логин или пароль.");
        Assert.DoesNotContain(Texts(page), text => text.StartsWith("Пользователь:"));
    }

    [Fact]
    public async Task StoredPasswordThatIsNoBcryptHashRefusesTheLogin()
    {
        // The users table is not cleared by ClearData. The finally block removes this row so later
        // tests do not see it.
        Sql("insert into users (login, password, role_id) values ('plain', 'secret', 1)");
        try
        {
            var page = Start();
            Submit(page, "plain", "secret");

            await WaitForTextAsync(page, "Неверный логин или пароль.");
        }
        finally
        {
            Sql("delete from users where login = 'plain'");
        }
    }

    [Fact]
    public async Task UnreachableDatabaseShowsTheConnectionError()
    {
        // Nothing listens on port 1. A connect timeout of 3 seconds lets the error appear within
        // the helper's wait of 200 tries at 50 ms.
        var page = Start("Host=127.0.0.1;Port=1;Database=dbwork;Username=app_user;Password=app_user;Timeout=3");
        Submit(page, "admin", "admin123");

        await WaitForTextAsync(page, "Ошибка подключения: ");
    }

    [Fact]
    public async Task LogOutShowsTheFormAndTheManagerLogsInReadOnly()
    {
        var page = await LogInAsync("admin", "admin123");
        await WaitForFormAsync(page);
        // The test checks for the form right after pressing, with no wait, so logging out must
        // restore it at once.
        Press(page, "Выйти");
        Assert.Contains("Авторизация", Texts(page));

        // The same page object takes a second login after logging out.
        Submit(page, "manager", "manager123");
        await WaitForTextAsync(page, "Водители: 0 записей");

        Assert.Contains("Пользователь: manager | Роль: Менеджер | Режим: только чтение", Texts(page));
    }

    [Fact]
    public async Task ManagerSeesEveryListWithNoForm()
    {
        Sql("insert into route (route_name) values ('Москва — Тверь')");
        var page = await LogInAsync("manager", "manager123");

        // Each pair is a section button and the heading it must show. The 1 route seeded above
        // gives the singular form for routes.
        foreach (var (section, title) in new[]
                 {
                     ("Транспорт", "Транспорт: 0 записей"), ("Маршруты", "Маршруты: 1 запись"), ("Рейсы", "Рейсы: 0 записей"),
                     ("Информация о рейсах", "Информация о рейсах: 0 записей"), ("Водители", "Водители: 0 записей")
                 })
        {
            Press(page, section);
            await WaitForTextAsync(page, title);
            await WaitUntilAsync(() => Views(page).OfType<CollectionView>().Any(), section + " list");
            // A manager's section has a list but no add button.
            Assert.DoesNotContain(Views(page).OfType<Button>(), button => button.Text == "Добавить");
        }
    }
}
