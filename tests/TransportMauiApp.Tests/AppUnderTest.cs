using Microsoft.Extensions.DependencyInjection;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransportMauiApp.Tests;

/// <summary>
/// Starts the app as its host does and drives MainPage through its own controls, on the database
/// of database/schema.sql. Every test starts from empty data tables.
/// </summary>
public static class AppUnderTest
{
    private const string LocalConnection =
        "Host=127.0.0.1;Port=5432;Database=dbwork;Username=app_user;Password=app_user;Search Path=app_user";

    public static string Connection { get; } =
        Environment.GetEnvironmentVariable("TRANSPORT_DB_CONNECTION") ?? LocalConnection;

    public static Page Start(string? connection = null)
    {
        Environment.SetEnvironmentVariable("TRANSPORT_DB_CONNECTION", connection ?? Connection);
        var app = MauiProgram.CreateMauiApp();
        var application = app.Services.GetRequiredService<IApplication>();
        var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
        return ((NavigationPage)window.Page!).CurrentPage;
    }

    public static async Task<Page> LogInAsync(string login, string password)
    {
        var page = Start();
        Submit(page, login, password);
        await WaitForTextAsync(page, "Водители: ");
        await WaitUntilAsync(() => Views(page).OfType<CollectionView>().Any(), "the drivers list");
        return page;
    }

    public static void Submit(Page page, string login, string password)
    {
        Entry(page, "Логин").Text = login;
        Entry(page, "Пароль").Text = password;
        Press(page, "Войти");
    }

    /// <summary>Logs in as the administrator and opens a section once the first one is built.</summary>
    public static async Task<Page> OpenSectionAsync(string section)
    {
        var page = await LogInAsync("admin", "admin123");
        await WaitForFormAsync(page);
        Press(page, section);
        await WaitForFormAsync(page);
        return page;
    }

    /// <summary>The form, or the filter of flight information, is the last part of a section built.</summary>
    public static Task WaitForFormAsync(Page page) =>
        WaitUntilAsync(() => Views(page).OfType<Button>().Any(button => button.Text is "Удалить" or "Все рейсы") &&
                             Views(page).OfType<CollectionView>().Any(), "the section's form");

    public static IEnumerable<Element> Views(Element element) =>
        new[] { element }.Concat(((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Views));

    public static IEnumerable<string> Texts(Page page) =>
        Views(page).OfType<Label>().Where(label => label.IsVisible).Select(label => label.Text ?? string.Empty);

    public static Entry Entry(Page page, string placeholder) =>
        Views(page).OfType<Entry>().Single(entry => entry.Placeholder == placeholder);

    public static Picker Picker(Page page, string title) =>
        Views(page).OfType<Picker>().Single(picker => picker.Title == title);

    public static CollectionView List(Page page) => Views(page).OfType<CollectionView>().Single();

    public static List<string> Rows(Page page) =>
        List(page).ItemsSource.Cast<object>().Select(item => item.ToString()!).ToList();

    public static void Select(Page page, int index) =>
        List(page).SelectedItem = List(page).ItemsSource.Cast<object>().ElementAt(index);

    public static void Pick(Page page, string title, string startsWith) =>
        Picker(page, title).SelectedItem = Picker(page, title).ItemsSource.Cast<object>().First(item => item.ToString()!.StartsWith(startsWith));

    public static void Press(Page page, string text) =>
        ((IButtonController)Views(page).OfType<Button>().Single(button => button.Text == text)).SendClicked();

    /// <summary>
    /// The handlers go on on pool threads: waits until the condition holds, counting a page caught
    /// mid-change as not yet.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition, string what)
    {
        for (var waited = 0; waited < 200; waited++)
        {
            try
            {
                if (condition()) return;
            }
            catch (InvalidOperationException)
            {
            }

            await Task.Delay(50);
        }

        throw new TimeoutException($"Not seen: {what}");
    }

    public static Task WaitForTextAsync(Page page, string startsWith) =>
        WaitUntilAsync(() => Texts(page).Any(text => text.StartsWith(startsWith)), startsWith);

    /// <summary>Presses a button of a section and waits for the section to be built anew.</summary>
    public static async Task PressAndReloadAsync(Page page, string text)
    {
        var before = List(page);
        Press(page, text);
        await WaitUntilAsync(() => List(page) != before, "reload after " + text);
        await WaitForFormAsync(page);
    }

    /// <summary>Presses a button that is expected to write nothing, then gives a wrong write time to land.</summary>
    public static async Task PressAndSettleAsync(Page page, string text)
    {
        Press(page, text);
        await Task.Delay(500);
    }

    /// <summary>Runs SQL on the test's own connection; values go in as $1, $2 and so on.</summary>
    public static object? Sql(string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(Connection);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command.ExecuteScalar();
    }

    public static void ClearData() =>
        Sql("truncate transport_flight, route_point, route, transport, driver restart identity");
}
