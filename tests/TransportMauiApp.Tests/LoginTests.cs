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
        Assert.Equal("Учет транспорта", page.Title);
        Assert.Contains("Авторизация", Texts(page));
        Assert.NotNull(Entry(page, "Логин"));
        Assert.True(Entry(page, "Пароль").IsPassword);
        Assert.Contains(Views(page).OfType<Button>(), button => button.Text == "Войти");
    }

    [Fact]
    public async Task AdministratorGetsFullAccessWithTheLoginTrimmed()
    {
        var page = await LogInAsync("  admin ", "admin123");

        Assert.Contains("Пользователь: admin | Роль: Администратор | Режим: полный доступ", Texts(page));
        Assert.Contains("Водители: 0 записей", Texts(page));
    }

    [Fact]
    public async Task WrongPasswordShowsTheMessageAndNoWorkspace()
    {
        var page = Start();
        Entry(page, "Логин").Text = "admin";
        Entry(page, "Пароль").Text = "admin124";
        Press(page, "Войти");

        await WaitForTextAsync(page, "Неверный логин или пароль.");
        Assert.DoesNotContain(Texts(page), text => text.StartsWith("Пользователь:"));
    }
}
